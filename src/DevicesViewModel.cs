using System;
using System.Collections.Generic;
using System.Linq;
using Beldebex.Machine;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Beldebex.Communication.Sessions;
using BraroTia.Model;

namespace BraroTia.ViewModel
{
    public class DevicesViewModel : ViewModelBase
    {
        static List<DeviceInfoModel> _DeviceInfos;
        public static List<DeviceInfoModel> DeviceInfos
        {
            get
            {
                var infos = _DeviceInfos;
                // Created lazily; assigning null makes the next read return a new empty list
                // shared by all instances.
                if (infos == null)
                {
                    infos = new List<DeviceInfoModel>();
                    _DeviceInfos = infos;
                }
                return infos;
            }
            set => _DeviceInfos = value;
        }

        public DevicesModel Model { get; private set; }

        RelayCommand _Cmd1;
        /// <summary>
        /// Each command is built on first access and the same instance is returned afterwards.
        /// </summary>
        public RelayCommand SelecteAllCommand
            => _Cmd1 ?? (_Cmd1 = new RelayCommand(() =>
            {
                foreach (var item in Model.Devices)
                {
                    item.IsSelected = true;
                }
            }));


        RelayCommand _Cmd2;
        public RelayCommand SelectInvertCommand
            => _Cmd2 ?? (_Cmd2 = new RelayCommand(() =>
            {
                foreach (var item in Model.Devices)
                {
                    item.IsSelected = !item.IsSelected;
                }
            }));


        RelayCommand _Cmd3;
        public RelayCommand UnselectCommand
            => _Cmd3 ?? (_Cmd3 = new RelayCommand(() =>
            {
                foreach (var item in Model.Devices)
                {
                    item.IsSelected = false;
                }
            }));


        RelayCommand<IDevice> _Cmd4;
        public RelayCommand<IDevice> JoinGroupCommand
            => _Cmd4 ?? (_Cmd4 = new RelayCommand<IDevice>((device) =>
            {
                // Null and already-joined devices are ignored, so joining twice leaves one entry.
                if (device != null && !Model.Selecteds.Contains(device))
                {
                    Model.Selecteds.Add(device);
                }
            }));


        RelayCommand<IDevice> _Cmd5;
        public RelayCommand<IDevice> ExitGroupCommand
            => _Cmd5 ?? (_Cmd5 = new RelayCommand<IDevice>((device) =>
            {
                Model.Selecteds.Remove(device);
            }));

        #region Construters 

        public DevicesViewModel(SessionManager sessionManager)
        {
            Model = new DevicesModel();
            sessionManager.SessionChanged += OnSessionChanged;
        }


        public void Add(IDevice device)
        {
            Model.Devices.Add(device);
        }
        void OnSessionChanged(object sender, SessionEventArgs e)
        {
            // Only Removed events drop devices; every device bound to the ending session goes, and
            // other event types are ignored.
            if (e.Type == SessionEventType.Removed)
            {
                // Copy the matches to a list first, so removing them does not change Model.Devices
                // while the query is still enumerating it.
                var cachs = Model.Devices.Where(device => device.Session == e.Session).ToList();
                cachs.ForEach(device =>
                {
                    Model.Devices.Remove(device);
                });
            }
        }

        #endregion

    }
}
