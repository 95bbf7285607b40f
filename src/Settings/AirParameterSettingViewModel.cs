/*
 * Backs the settings page for an air tool. Each command passes a lambda to Request, which hands it
 * to SettingVm.RequestAsync along with this view model; the lambda gets a tool t and writes one
 * value to it. The value written is either a constant (language, temperature unit, lock level) or
 * the matching field of InputAir, the copy the user edits. Setting InputTool rebuilds
 * ParamSettingVms, pairing each editable parameter with a value list from SettingVm.ConstValues
 * and its write command, so SettingVm must be assigned before InputTool. Every command is created
 * on its first get and then cached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Beldebex.Machine;
using Beldebex.Machine.Tools;

namespace BraroTia.ViewModel.Settings
{
    public class AirParameterSettingViewModel : ViewModelBase, ISettingViewModel
    {
        /// <summary>
        /// GroupType and ToolType are fixed, so this view model always reports itself as the
        /// Parameter group for Air tools.
        /// </summary>
        public SettingGroupType GroupType
        {
            get { return SettingGroupType.Parameter; }
        }
        public ToolType ToolType
        {
            get { return ToolType.Air; }
        }
        private ITool _InputTool;
        /// <summary>
        /// The setter stores the value and then rebuilds ParamSettingVms, even when the same tool
        /// is assigned again.
        /// </summary>
        public ITool InputTool
        {
            get { return _InputTool; }
            set
            {
                _InputTool = value;
                InputToolChanged(value);
            }
        }
        private ITool _Tool;
        /// <summary>
        /// Plain storage, with no change notification raised.
        /// </summary>
        public ITool Tool
        {
            get { return _Tool; }
            set { _Tool = value; }
        }
        public SettingViewModel SettingVm { get; set; }
        /// <summary>
        /// Returns null whenever InputTool is not an AirTool, because of the as cast.
        /// </summary>
        public AirTool InputAir
        {
            get { return InputTool as AirTool; }
        }
        public AirTool Air
        {
            get { return Tool as AirTool; }
        }
        /// <summary>
        /// Replaced as a whole by InputToolChanged, not edited in place, and the setter raises no
        /// change notification.
        /// </summary>
        public List<ParameterSettingViewModel> ParamSettingVms { get; set; }

        private RelayCommand _Cmd1;
        public RelayCommand SetQuick1Command
        {
            get
            {
                // The ?? builds the command on the first get; every later get returns that same
                // instance.
                return _Cmd1 ?? (_Cmd1 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // Quick slot 0; the next two commands do the same for slots 1 and 2.
                        return await SetQuickValueAsync(t, 0);
                    });
                }));
            }
        }
        private RelayCommand _Cmd2;
        public RelayCommand SetQuick2Command
        {
            get
            {
                return _Cmd2 ?? (_Cmd2 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        return await SetQuickValueAsync(t, 1);
                    });
                }));
            }
        }
        private RelayCommand _Cmd3;
        public RelayCommand SetQuick3Command
        {
            get
            {
                return _Cmd3 ?? (_Cmd3 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        return await SetQuickValueAsync(t, 2);
                    });
                }));
            }
        }
        private RelayCommand _Cmd4;
        public RelayCommand SetChineseLanguageCommand
        {
            get
            {
                return _Cmd4 ?? (_Cmd4 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // The command named for Chinese writes 0 to Language, and the English one
                        // below writes 1.
                        return await ((AirTool)t).OnwerDevice.Language.WriteAsync(0);
                    });
                }));
            }
        }
        private RelayCommand _Cmd5;
        public RelayCommand SetEnglishLanguageCommand
        {
            get
            {
                return _Cmd5 ?? (_Cmd5 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).OnwerDevice.Language.WriteAsync(1);
                    });
                }));
            }
        }
        private RelayCommand _Cmd6;
        public RelayCommand SetTempUnitCCommand
        {
            get
            {
                return _Cmd6 ?? (_Cmd6 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // The command named for C writes 0 to Unit, and the one named for F writes
                        // 1.
                        return await ((AirTool)t).OnwerDevice.Unit.WriteAsync(0);
                    });
                }));
            }
        }
        private RelayCommand _Cmd7;
        public RelayCommand SetTempUnitFCommand
        {
            get
            {
                return _Cmd7 ?? (_Cmd7 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).OnwerDevice.Unit.WriteAsync(1);
                    });
                }));
            }
        }
        private RelayCommand _Cmd81;
        public RelayCommand LockParameter1Command
        {
            get
            {
                return _Cmd81 ?? (_Cmd81 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // The three lock commands write levels 1, 2 and 3 to ParameterLock, and
                        // UnlockParameterCommand writes 0.
                        return await ((AirTool)t).ParameterLock.WriteAsync(1);
                    });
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
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).ParameterLock.WriteAsync(2);
                    });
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
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).ParameterLock.WriteAsync(3);
                    });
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
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).ParameterLock.WriteAsync(0);
                    });
                }));
            }
        }
        private RelayCommand _Cmd10;
        public RelayCommand ReturnToFactoryCommand
        {
            get
            {
                return _Cmd10 ?? (_Cmd10 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // The device's own Requester is called with that same device as its
                        // argument.
                        return await ((AirTool)t).OnwerDevice.Requester.ReturnToFactoryAsync(t.OnwerDevice);
                    });
                }));
            }
        }
        private RelayCommand _Cmd11;
        public RelayCommand SetCompensateTempCommand
        {
            get
            {
                return _Cmd11 ?? (_Cmd11 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // Writes the value the user entered in InputAir to the tool t supplied by
                        // SettingVm, not the tool's current value; the next three setters follow
                        // the same pattern.
                        return await ((AirTool)t).CompensateTemp.WriteAsync(InputAir.CompensateTemp);
                    });
                }));
            }
        }
        private RelayCommand _Cmd12;
        public RelayCommand SaveParameterCommand
        {
            get
            {
                return _Cmd12 ?? (_Cmd12 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // Asks the device to save its parameters, which is a request separate from
                        // the individual value writes.
                        return await ((AirTool)t).OnwerDevice.Requester.SaveParameterAsync(t.OnwerDevice);
                    });
                }));
            }
        }
        private RelayCommand _Cmd13;
        public RelayCommand SetStandbyTempCommand
        {
            get
            {
                return _Cmd13 ?? (_Cmd13 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).StandbyTemp.WriteAsync(InputAir.StandbyTemp);
                    });
                }));
            }
        }
        private RelayCommand _Cmd14;
        public RelayCommand SetStandbyOnDelayCommand
        {
            get
            {
                return _Cmd14 ?? (_Cmd14 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).StandbyOnDelay.WriteAsync(InputAir.StandbyOnDelay);
                    });
                }));
            }
        }
        private RelayCommand _Cmd15;
        public RelayCommand SetSleepOnDelayCommand
        {
            get
            {
                return _Cmd15 ?? (_Cmd15 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        return await ((AirTool)t).SleepOnDelay.WriteAsync(InputAir.SleepOnDelay);
                    });
                }));
            }
        }
        private RelayCommand _Cmd16;
        public RelayCommand SetAlarmTempCommand
        {
            get
            {
                return _Cmd16 ?? (_Cmd16 = new RelayCommand(() =>
                {
                    Request(async (t) =>
                    {
                        // The alarm temperature is written the same way as the other entered
                        // values.
                        return await ((AirTool)t).AlarmTemp.WriteAsync(InputAir.AlarmTemp);
                    });
                }));
            }
        }
        /// <summary>
        /// Casts the new tool to AirTool and builds five entries in a fixed order: compensation
        /// temperature, standby temperature, standby delay, sleep delay and alarm temperature. Each
        /// entry holds the tool's parameter, the list of allowed values and the command that writes
        /// it. Both delay parameters share Delays1.
        /// </summary>
        private void InputToolChanged(ITool tool)
        {
            var t = tool as AirTool;
            List<ParameterSettingViewModel> list = new List<ParameterSettingViewModel>();
            list.Add(new ParameterSettingViewModel(t.CompensateTemp, SettingVm.ConstValues.CompensateTemperatures1, SetCompensateTempCommand));
            list.Add(new ParameterSettingViewModel(t.StandbyTemp, SettingVm.ConstValues.Temperatures1, SetStandbyTempCommand));
            list.Add(new ParameterSettingViewModel(t.StandbyOnDelay, SettingVm.ConstValues.Delays1, SetStandbyOnDelayCommand));
            list.Add(new ParameterSettingViewModel(t.SleepOnDelay, SettingVm.ConstValues.Delays1, SetSleepOnDelayCommand));
            list.Add(new ParameterSettingViewModel(t.AlarmTemp, SettingVm.ConstValues.AlarmTemperatures1, SetAlarmTempCommand));
            // Assigned only after the list is complete, so readers never see a partly built list.
            this.ParamSettingVms = list;
        }
        private void Request(Func<ITool, Task<object>> request)
        {
            // Passes this view model so SettingVm knows which page made the request; the third
            // argument is always true here.
            SettingVm.RequestAsync(this, request, true);
        }
        /// <summary>
        /// Writes quick slot quickId from InputAir to t, choosing the write form by the requester's
        /// Version. On "0.4", the first sub-parameter takes all three values in a single write. On
        /// any other version, each element is written on its own. For example, on "0.3" with
        /// quickId 1, Quicks[1][0] and then Quicks[1][1] are written, and Quicks[1][2] is left
        /// alone.
        /// </summary>
        private async Task<Beldebex.Communication.Protocol.Modbus.ModbusResponse> SetQuickValueAsync(ITool t, int quickId)
        {
            if (t.OnwerDevice.Requester.Version == "0.4")
            {
                // The three values are read from InputAir's slot and sent together through element
                // 0 of the tool's slot.
                var resp = await ((AirTool)t).Quicks[quickId][0].WriteAsync(
            InputAir.Quicks[quickId][0],
            InputAir.Quicks[quickId][1],
            InputAir.Quicks[quickId][2]);
                return resp;
            }
            else
            {
                var resps = new Beldebex.Communication.Protocol.Modbus.ModbusResponse[3];
                // Version "0.3" writes only two elements; any version other than "0.3" or "0.4"
                // writes all three.
                int count = t.OnwerDevice.Requester.Version == "0.3" ? 2 : 3;
                for (var i = 0; i < count; i++)
                {
                    resps[i] = await ((AirTool)t).Quicks[quickId][i].WriteAsync(InputAir.Quicks[quickId][i]);
                    // Stops at the first null response, or at one with a null WriteResp, and
                    // returns it so the caller gets the failing result; the remaining elements are
                    // not written.
                    if (resps[i] == null || resps[i].WriteResp == null) return resps[i];
                }
                // When every write succeeds, the first element's response stands for the whole
                // slot.
                return resps[0];
            }
        }
    }
}
