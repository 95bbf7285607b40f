/*
 * Commands for the air tool's common settings page: each command builds an asynchronous write
 * against an AirTool and hands it to SettingVm.RequestAsync through _Set, which picks the tool the
 * write runs on. Setpoint commands send values edited in InputAir, while quick commands send three
 * stored values from Air in a fixed order. SettingVm must be assigned before any command runs.
 */
using Beldebex.Machine;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using Beldebex.Communication.Protocol.Modbus;
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Threading.Tasks;
using Beldebex.Language;

namespace BraroTia.ViewModel.Settings
{
    public class AirCommonSettingViewModel : ViewModelBase, ISettingViewModel
    {
        //溫度設定下載指令
        //風速設定下載指令
        //工作時間下載指令
        //快捷一下載指令
        //快捷二下載指令
        //快捷三下載指令
        //開啟熱風
        //關閉熱風
        //開啟吸錫
        //關閉吸錫


        #region ISettingViewModel Member

        public SettingGroupType GroupType
        {
            get { return SettingGroupType.Common; }
        }
        public ToolType ToolType
        {
            get { return ToolType.Air; }
        }
        /// <summary>
        /// InputTool holds the values being edited and Tool the values read from the device; both
        /// are cast to AirTool by InputAir and Air.
        /// </summary>
        public ITool InputTool { get; set; }
        public ITool Tool { get; set; }
        #endregion

        public AirCommonSettingViewModel()
        {
        }

        /// <summary>
        /// Only the parent settings view model is stored here; it carries out every write these
        /// commands request.
        /// </summary>
        public AirCommonSettingViewModel(SettingViewModel setting, ITool tool)
        {
            SettingVm = setting;
        }

        public SettingViewModel SettingVm { get; set; }

        /// <summary>
        /// The as cast yields null when InputTool is not an AirTool, so the setpoint commands would
        /// then fail when they read from it.
        /// </summary>
        public AirTool InputAir
        {
            get { return InputTool as AirTool; }
        }
        public AirTool Air
        {
            get { return Tool as AirTool; }
        }

        #region Command
        /// <summary>
        /// Each command is created on first access and cached in its field, so bindings always get
        /// the same instance; false is MvvmLight's keepTargetAlive flag, so the command holds its
        /// action's target only weakly.
        /// </summary>
        private RelayCommand _Cmd1;

        public RelayCommand SetTempCommand
        {
            get
            {
                return _Cmd1
                    ?? (_Cmd1 = new RelayCommand(
                    () =>
                    {
                        // The value comes from the edited copy, but the write goes to whatever
                        // tool RequestAsync passes in as t.
                        _Set(async t => await (t as AirTool).SetTemp.WriteAsync(InputAir.SetTemp));
                    }, false));
            }
        }
        private RelayCommand _Cmd2;

        public RelayCommand SetAirLevelCommand
        {
            get
            {
                return _Cmd2
                    ?? (_Cmd2 = new RelayCommand(
                    () =>
                    {
                        _Set(async t => await (t as AirTool).SetAirLevel.WriteAsync(InputAir.SetAirLevel));
                    }, false));
            }
        }
        private RelayCommand _Cmd3;

        public RelayCommand SetWorkTimeCommand
        {
            get
            {
                return _Cmd3
                    ?? (_Cmd3 = new RelayCommand(
                    () =>
                    {
                        _Set(async t => await (t as AirTool).SetWorkTime.WriteAsync(InputAir.SetWorkTime));
                    }, false));
            }
        }
        private RelayCommand _Cmd4;

        public RelayCommand CallQuick1Command
        {
            get
            {
                return _Cmd4
                    ?? (_Cmd4 = new RelayCommand(
                    () =>
                    {
                        // Index 0 selects the first quick preset; the second and third commands
                        // pass 1 and 2.
                        _Set(async t => await _CallQuickAsync(t, 0));
                    }, false));
            }
        }
        private RelayCommand _Cmd5;

        public RelayCommand CallQuick2Command
        {
            get
            {
                return _Cmd5
                    ?? (_Cmd5 = new RelayCommand(
                    () =>
                    {
                        _Set(async t => await _CallQuickAsync(t, 1));
                    }, false));
            }
        }
        private RelayCommand _Cmd6;

        public RelayCommand CallQuick3Command
        {
            get
            {
                return _Cmd6
                    ?? (_Cmd6 = new RelayCommand(
                    () =>
                    {
                        _Set(async t => await _CallQuickAsync(t, 2));
                    }, false));
            }
        }
        private RelayCommand _Cmd7;

        public RelayCommand OpenAirCommand
        {
            get
            {
                return _Cmd7
                    ?? (_Cmd7 = new RelayCommand(
                    () =>
                    {
                        // 0xFF00 switches on and 0 switches off, matching the Modbus single-coil
                        // convention; the suction pen commands use the same pair.
                        _Set(async t => await (t as AirTool).Switch.WriteAsync(0xFF00));
                    }, false));
            }
        }
        private RelayCommand _Cmd8;

        public RelayCommand CloseAirCommand
        {
            get
            {
                return _Cmd8
                    ?? (_Cmd8 = new RelayCommand(
                    () =>
                    {
                        _Set(async t => await (t as AirTool).Switch.WriteAsync(0));
                    }, false));
            }
        }
        private RelayCommand _Cmd9;

        public RelayCommand OpenSuctionPenCommand
        {
            get
            {
                return _Cmd9
                    ?? (_Cmd9 = new RelayCommand(
                    () =>
                    {
                        _Set(async t => await (t as AirTool).SuctionPenSwitch.WriteAsync(0xFF00));
                    }, false));
            }
        }
        private RelayCommand _Cmd10;

        public RelayCommand CloseSuctionPenCommand
        {
            get
            {
                return _Cmd10
                    ?? (_Cmd10 = new RelayCommand(
                    () =>
                    {
                        _Set(async t => await (t as AirTool).SuctionPenSwitch.WriteAsync(0));
                    }, false));
            }
        }
        #endregion

        #region private func
        /// <summary>
        /// The task from RequestAsync is not awaited, so the command returns at once and any result
        /// or error is left to the parent view model.
        /// </summary>
        void _Set(Func<ITool, Task<object>> request)
        {
            SettingVm.RequestAsync(this, request, true);
        }

        /// <summary>
        /// Writes one quick preset as three sequential writes and reports the first failed
        /// response, or the first response if all succeeded.
        /// </summary>
        async Task<ModbusResponse> _CallQuickAsync(ITool tool, int quickId)
        {
            var air = tool as AirTool;
            var resp = new ModbusResponse[] { null, null, null };

            // The preset is read from Air, not from the tool argument; entries 0, 1 and 2 are
            // temperature, air level and work time, and each write finishes before the next
            // starts.
            resp[0] = await air.SetTemp.WriteAsync(Air.Quicks[quickId][0]);
            resp[1] = await air.SetAirLevel.WriteAsync(Air.Quicks[quickId][1]);
            resp[2] = await air.SetWorkTime.WriteAsync(Air.Quicks[quickId][2]);

            // All three writes are already sent, so a failure in the first does not stop the
            // others. For example, if only the second response has a null WriteResp, resp[1] is
            // returned.
            for (int i = 0; i < resp.Length; i++)
            {
                if (resp[i] == null || resp[i].WriteResp == null)
                {
                    return resp[i];
                }
            }
            // Reached only when all three responses and their WriteResp are non-null.
            return resp[0];
        }
        #endregion
    }
}
