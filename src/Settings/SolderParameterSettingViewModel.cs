/*
 * A view model for editing a solder tool's parameters and writing them to a device. The user edits
 * values on InputTool, and each command copies one value from that object to the matching field of
 * the tool that SettingVm supplies to the request. Each command is built lazily and wraps its
 * write in Request, which passes it on to SettingVm.RequestAsync. Assigning InputTool also
 * rebuilds ParamSettingVms, so SettingVm must be set before InputTool.
 */
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using Extention;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Beldebex.Machine;
using GalaSoft.MvvmLight.Command;

namespace BraroTia.ViewModel.Settings
{
    public class SolderParameterSettingViewModel : ViewModelBaseEx, ISettingViewModel
    {
        public SettingGroupType GroupType { get { return SettingGroupType.Parameter; } }

        /// <summary>
        /// Virtual so that a derived view model can report another tool type while reusing all of
        /// these commands.
        /// </summary>
        public virtual ToolType ToolType { get { return ToolType.Solder; } }


        private ITool _InputTool;
        /// <summary>
        /// The setter rebuilds ParamSettingVms on every assignment, including assignments of the
        /// same instance.
        /// </summary>
        public ITool InputTool
        {
            get { return _InputTool; }
            set { _InputTool = value; InputToolChanged(value); }
        }

        private  ITool _Tool;
        /// <summary>
        /// Unlike InputTool, assigning Tool only stores the value and does not rebuild the
        /// parameter list.
        /// </summary>
        public  ITool Tool
        {
            get { return this._Tool; }
            set { this._Tool = value; }
        }


        public SettingViewModel SettingVm { get; set; }

        /// <summary>
        /// Both casts use 'as', so these are null when the tool is not a SolderTool.
        /// </summary>
        public SolderTool InputSolder { get { return InputTool as SolderTool; } }

        public SolderTool Solder { get { return Tool as SolderTool; } }

        public List<ParameterSettingViewModel> ParamSettingVms { get; set; }


        #region partial

        private RelayCommand _Cmd1;
        /// <summary>
        /// The `??` creates the command on first access, so later reads return the same instance.
        /// The value to write is read from InputSolder when the command runs, not when it is
        /// created.
        /// </summary>
        public RelayCommand SetQuickTemp1Command
        {
            get
            {
                return _Cmd1 ?? (_Cmd1 = new RelayCommand(() =>
                {
                    // The lambda's parameter is the tool chosen by SettingVm.RequestAsync, which
                    // may differ from InputTool. The cast throws if that tool is not a SolderTool.
                    Request(async t => await ((SolderTool)t).QuickTemp1.WriteAsync(InputSolder.QuickTemp1));
                }));
            }
        }

        private RelayCommand _Cmd2;
        public RelayCommand SetQuickTemp2Command
        {
            get
            {
                return _Cmd2 ?? (_Cmd2 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).QuickTemp2.WriteAsync(InputSolder.QuickTemp2));
                }));
            }
        }

        private RelayCommand _Cmd3;

        public RelayCommand SetQuickTemp3Command
        {
            get
            {
                return _Cmd3 ?? (_Cmd3 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).QuickTemp3.WriteAsync(InputSolder.QuickTemp3));
                }));
            }
        }

        private RelayCommand _Cmd81;
        /// <summary>
        /// The three lock commands write the constants 1, 2 and 3 to IsLockTemp.
        /// UnlockParameterCommand writes 0 to the same field.
        /// </summary>
        public RelayCommand LockParameter1Command
        {
            get
            {
                return _Cmd81 ?? (_Cmd81 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).IsLockTemp.WriteAsync(1));
                }));
            }
        }

        private RelayCommand _Cmd82;

        public RelayCommand LockParameter2Command
        {
            get
            {
                return _Cmd82 ?? (_Cmd82 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).IsLockTemp.WriteAsync(2));
                }));
            }
        }

        private RelayCommand _Cmd83;

        public RelayCommand LockParameter3Command
        {
            get
            {
                return _Cmd83 ?? (_Cmd83 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).IsLockTemp.WriteAsync(3));
                }));
            }
        }

        private RelayCommand _Cmd80;

        public RelayCommand UnlockParameterCommand
        {
            get
            {
                return _Cmd80 ?? (_Cmd80 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).IsLockTemp.WriteAsync(0));
                }));
            }
        }

        private RelayCommand _Cmd11;

        public RelayCommand SaveParameterCommand
        {
            get
            {
                return _Cmd11 ?? (_Cmd11 = new RelayCommand(() =>
                {
                    // The save request goes through the requester of the tool's owning device and
                    // passes that device along with it, rather than writing a field on the tool.
                    Request(async t => await ((SolderTool)t).OnwerDevice.Requester.SaveParameterAsync(t.OnwerDevice));
                }));
            }
        }

        private RelayCommand _Cmd6;
        public RelayCommand SetCompensateTempCommand
        {
            get
            {
                return _Cmd6 ?? (_Cmd6 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).CompensateTemp.WriteAsync(InputSolder.CompensateTemp));
                }));
            }
        }

        private RelayCommand _Cmd7;
        public RelayCommand SetStandbyTempCommand
        {
            get
            {
                return _Cmd7 ?? (_Cmd7 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).StandbyTemp.WriteAsync(InputSolder.StandbyTemp));
                }));
            }
        }

        private RelayCommand _Cmd8;

        public RelayCommand SetStandbyOnDelayCommand
        {
            get
            {
                return _Cmd8 ?? (_Cmd8 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).StandbyOnDelay.WriteAsync(InputSolder.StandbyOnDelay));
                }));
            }
        }

        private RelayCommand _Cmd9;

        public RelayCommand SetSleepOnDelayCommand
        {
            get
            {
                return _Cmd9 ?? (_Cmd9 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).SleepOnDelay.WriteAsync(InputSolder.SleepOnDelay));
                }));
            }
        }

        private RelayCommand _Cmd10;

        public RelayCommand SetAlarmTempCommand
        {
            get
            {
                return _Cmd10 ?? (_Cmd10 = new RelayCommand(() =>
                {
                    Request(async t => await ((SolderTool)t).AlarmTemp.WriteAsync(InputSolder.AlarmTemp));
                }));
            }
        }

        public RelayCommand SetHighHeatModeCommand
        {
            get
            {
                // This command is fetched from the base class's GetCmd by its name string, not
                // cached in a backing field like the others.
                return GetCmd("SetHighHeatModeCommand", () =>
                {
                    Request(async t => await ((SolderTool)t).HighHeatMode.WriteAsync(InputSolder.HighHeatMode));
                });
            }
        }

        /// <summary>
        /// Rebuilds the list of parameter editors from the new input tool. The tool must be a
        /// SolderTool, since a null from the cast makes t.AlarmTemp throw.
        /// </summary>
        private void InputToolChanged(ITool tool)
        {
            var t = tool as  SolderTool;
            var list = new List<ParameterSettingViewModel>(); 
            // The only entry pairs AlarmTemp with the AlarmTemperatures1 value set and with
            // SetAlarmTempCommand, so applying that editor uses the same write path as the alarm
            // command.
            list.Add(new ParameterSettingViewModel(t.AlarmTemp, SettingVm.ConstValues.AlarmTemperatures1, this.SetAlarmTempCommand));
            // The list is replaced rather than cleared, so code holding the old list keeps its old
            // contents.
            ParamSettingVms = list;
        }


        private void Request(Func<ITool, Task<object>> request)
        {
            // The returned task is not awaited, so the command returns before the write finishes.
            // Any outcome is left to SettingVm.RequestAsync.
            SettingVm.RequestAsync(this, request, true);
        }

        #endregion
    }


    /// <summary>
    /// Differs from its base only in ToolType. It inherits every command, so it still casts the
    /// target tool to SolderTool.
    /// </summary>
    public class SolderingMachineParameterSettingViewModel : SolderParameterSettingViewModel
    {
        public override ToolType ToolType
        {
            get { return ToolType.SingleAxisSolderingMachine; }
        }
    }
}
