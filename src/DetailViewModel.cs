/*
 * Keeps an observable list of one device's tools in step with that device. A SelectDevice message
 * or a direct SetDevice call picks the device and copies its tools, and later refreshes of the
 * same device copy them again.
 */
using Beldebex.Extention.Tokens;
using Beldebex.Machine;
using Beldebex.Machine.Tools;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.ObjectModel;
namespace BraroTia.ViewModel
{
    /// <summary>
    /// Shows the tools of one device. A ToolsUpdated refresh of that device replaces the list.
    /// </summary>
    public class DetailViewModel : ViewModelBase
    {
        private IDevice _Device;

        public ObservableCollection<ITool> Tools { get; } = new ObservableCollection<ITool>();

        public DetailViewModel()
        {
            Device.Refreshing += OnDeviceRefreshing;
            Messenger.Default.Register<PropertyChangedMessage<IDevice>>(this, MessengerToken.SelectDevice, msg =>
            {
                // A null selection keeps the previous device and its tools.
                if (msg.NewValue != null)
                {
                    SetDevice(msg.NewValue);
                }
            });
        }

        /// <summary>
        /// Clears, then refills, so the list mirrors device.Tools in order. The device must not be
        /// null.
        /// </summary>
        public void SetDevice(IDevice device)
        {
            _Device = device;
            Tools.Clear();
            device.Tools.ForEach(t => Tools.Add(t));
        }

        private void OnDeviceRefreshing(object sender, DeviceRefreshingEventArgs e)
        {
            // Other refresh states and other devices leave the list as it is; devices are compared
            // by reference.
            if (e.State == RefreshState.ToolsUpdated)
            {
                var device = sender as IDevice;
                if (device != null && device == _Device)
                {
                    Tools.Clear();
                    device.Tools.ForEach(t => Tools.Add(t));
                }
            }
        }
    }
}
