/*
 * Exposes ionizer settings commands for a settings view, each writing one ionizer value or
 * triggering a device action. Every command except the factory reset wraps its work in a lambda
 * that receives a tool, casts it to IonizerTool and awaits a write or save. Request hands that
 * lambda to SettingVm.RequestAsync, which decides which tool to pass in. InputTool supplies the
 * entered values, so it and SettingVm must be set before any command executes.
 */
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using Beldebex.Machine;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Threading.Tasks;

namespace BraroTia.ViewModel.Settings
{
    public class IonizerCommonSettingViewModel : ViewModelBase, ISettingViewModel
    {
        #region override
        public SettingGroupType GroupType => SettingGroupType.Common;
        public ToolType ToolType => ToolType.Ionizer;
        public ITool InputTool { get; set; }
        public ITool Tool { get; set; }
        public SettingViewModel SettingVm { get; set; }
        /// <summary>
        /// InputIonizer and Ionizer are null whenever the assigned tool is not an IonizerTool,
        /// because the `as` cast yields null instead of throwing.
        /// </summary>
        public IonizerTool InputIonizer => InputTool as IonizerTool;
        public IonizerTool Ionizer => Tool as IonizerTool;
        #endregion

        /// <summary>
        /// Each command is built on first read and cached in its field, so bindings keep one
        /// instance. The write targets the tool handed to the lambda, while the value comes from
        /// InputIonizer at the moment the lambda runs.
        /// </summary>
        public RelayCommand SetAirLevelCommand { get { return _Cmd1 ?? (_Cmd1 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).SetAirLevel)).WriteAsync(InputIonizer.SetAirLevel); return r; }); })); } }
        public RelayCommand IonAlarmOffsetCommand { get { return _Cmd2 ?? (_Cmd2 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).IonAlarmOffset)).WriteAsync(InputIonizer.IonAlarmOffset); return r; }); })); } }
        public RelayCommand CleanPeriodCommand { get { return _Cmd3 ?? (_Cmd3 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).CleanPeriod)).WriteAsync(InputIonizer.CleanPeriod); return r; }); })); } }
        /// <summary>
        /// Switch, IsLockParam and SoundState commands come in pairs with fixed values: 1 for open
        /// or lock, 0 for close or unlock.
        /// </summary>
        public RelayCommand OpenAirCommand { get { return _Cmd7 ?? (_Cmd7 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).Switch)).WriteAsync(1); return r; }); })); } }
        public RelayCommand CloseAirCommand { get { return _Cmd8 ?? (_Cmd8 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).Switch)).WriteAsync(0); return r; }); })); } }
        public RelayCommand LockParameterCommand { get { return _Cmd81 ?? (_Cmd81 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).IsLockParam)).WriteAsync(1); return r; }); })); } }
        public RelayCommand UnLockParameterCommand { get { return _Cmd82 ?? (_Cmd82 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).IsLockParam)).WriteAsync(0); return r; }); })); } }
        public RelayCommand OpenSoundCommand { get { return _Cmd83 ?? (_Cmd83 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).OnwerDevice.SoundState)).WriteAsync(1); return r; }); })); } }
        public RelayCommand CloseSoundCommand { get { return _Cmd84 ?? (_Cmd84 = new RelayCommand(() => { Request(async t => { var r = await (((t as IonizerTool).OnwerDevice.SoundState)).WriteAsync(0); return r; }); })); } }
        /// <summary>
        /// Writes no single value; it asks the owning device's requester to save parameters for
        /// that device.
        /// </summary>
        public RelayCommand SaveParameterCommand { get { return _Cmd85 ?? (_Cmd85 = new RelayCommand(() => { Request(async t => { var r = await (t as IonizerTool).OnwerDevice.Requester.SaveParameterAsync(t.OnwerDevice); return r; }); })); } }
        /// <summary>
        /// Skips Request, and the returned task is not awaited, so the command returns before the
        /// reset finishes.
        /// </summary>
        public RelayCommand ReturnToFactoryCommand { get { return _Cmd86 ?? (_Cmd86 = new RelayCommand(() => { SettingVm.DeviceSettingVm.ReturnToFactoryAsync();})); } }

        /// <summary>
        /// Passes this view model and true along; the task is not awaited, so the command returns
        /// at once.
        /// </summary>
        private void Request(Func<ITool, Task<object>> request) { SettingVm.RequestAsync(this, request, true); }
        #region vars
        /// <summary>
        /// Backing fields for the lazily created commands, one per command property.
        /// </summary>
        private RelayCommand _Cmd1;
        private RelayCommand _Cmd2;
        private RelayCommand _Cmd3;
        private RelayCommand _Cmd7;
        private RelayCommand _Cmd8;
        private RelayCommand _Cmd81;
        private RelayCommand _Cmd82;
        private RelayCommand _Cmd83;
        private RelayCommand _Cmd84;
        private RelayCommand _Cmd85;
        private RelayCommand _Cmd86;
        #endregion
    }
}
