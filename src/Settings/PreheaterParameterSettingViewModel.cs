/*
 * Lets a user edit a preheater's parameters and writes each value to the device. Assigning
 * InputTool rebuilds ParamSettingVms, which pairs each editable field with its allowed values from
 * SettingVm.ConstValues and the command that writes it, so SettingVm must be set before InputTool.
 * Each command goes through Request, which passes a lambda to SettingVm.RequestAsync. The lambda
 * casts the tool it is given to PreheaterTool and writes one field through ISettingRequest, taking
 * the value from InputPreheater. The quick-gear commands chain several writes and stop at the
 * first one that returns no write response.
 */
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Machine;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using Extention;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace BraroTia.ViewModel.Settings
{
    class PreheaterParameterSettingViewModel : ViewModelBaseEx, ISettingViewModel
    {
        public SettingGroupType GroupType { get => SettingGroupType.Parameter; }
        public ToolType ToolType { get => ToolType.Preheater; }
        /// <summary>
        /// Backing field for InputTool; assigning it directly skips the list rebuild.
        /// </summary>
        ITool _InputTool;
        public ITool InputTool
        {
            get { return _InputTool; }
            // The setter always rebuilds the parameter list, even when the same tool is assigned
            // again.
            set
            {
                _InputTool = value;
                InputToolChanged(value);
            }
        }
        /// <summary>
        /// Unlike InputTool, Tool is plain storage and assigning it triggers no other work.
        /// </summary>
        ITool _Tool;
        public ITool Tool
        {
            get { return _Tool; }
            set
            {
                _Tool = value;
            }
        }
        public SettingViewModel SettingVm { get; set; }

        /// <summary>
        /// Null when InputTool is not a PreheaterTool; every write command reads the value to send
        /// from here.
        /// </summary>
        public PreheaterTool InputPreheater
        {
            get { return InputTool as PreheaterTool; }
        }
        public PreheaterTool Preheater
        {
            get { return Tool as PreheaterTool; }
        }

        /// <summary>
        /// 参数设定值列表
        /// </summary>
        public List<ParameterSettingViewModel> ParamSettingVms { get; set; }


        /// <summary>
        /// 设置快速档1标识
        /// </summary>
        public RelayCommand SetQuick1Command
        {
            // Quick gears are numbered from 1 in the command names but from 0 in SetQuickValue, so
            // gear 1 maps to index 0.
            get => GetCmd(() => SetQuickValue(0));
        }
        /// <summary>
        /// 设置快速档2标识
        /// </summary>
        public RelayCommand SetQuick2Command
        {
            get => GetCmd(() => SetQuickValue(1));
        }
        /// <summary>
        /// 设置快速档3标识
        /// </summary>
        public RelayCommand SetQuick3Command
        {
            get => GetCmd(() => SetQuickValue(2));
        }

        /// <summary>
        /// 快速挡1参数锁定
        /// </summary>
        public RelayCommand LockParameter1Command
        {
            // Writing 1, 2 or 3 to IsLockTemp locks the matching quick gear's parameters;
            // UnlockParameterCommand writes 0 to the same field.
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).IsLockTemp as ISettingRequest).WriteAsync(1)));
        }
        /// <summary>
        /// 快速挡2参数锁定
        /// </summary>
        public RelayCommand LockParameter2Command
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).IsLockTemp as ISettingRequest).WriteAsync(2)));
        }
        /// <summary>
        /// 快速挡3参数锁定
        /// </summary>
        public RelayCommand LockParameter3Command
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).IsLockTemp as ISettingRequest).WriteAsync(3)));
        }
        /// <summary>
        /// 快速档参数解锁
        /// </summary>
        public RelayCommand UnlockParameterCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).IsLockTemp as ISettingRequest).WriteAsync(0)));
        }

        /// <summary>
        /// 参数保存
        /// </summary>
        public RelayCommand SaveParameterCommand
        {
            // Unlike the other commands, this one writes no field; it asks the tool's owner device
            // to save its parameters.
            get => GetCmd(() => Request(async (t) => await t.OnwerDevice.Requester.SaveParameterAsync(t.OnwerDevice)));
        }

        public RelayCommand SetCompensateTempCommand
        {
            // The target field comes from the tool passed to the lambda, but the value comes from
            // InputPreheater and is read when the request runs, not when the command is created.
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).CompensateTemp as ISettingRequest).WriteAsync(InputPreheater.CompensateTemp)));
        }

        public RelayCommand SetStandbyTempCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).StandbyTemp as ISettingRequest).WriteAsync(InputPreheater.StandbyTemp)));
        }

        public RelayCommand SetStandbyOnDelayCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).StandbyOnDelay as ISettingRequest).WriteAsync(InputPreheater.StandbyOnDelay)));
        }

        public RelayCommand SetSleepOnDelayCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).SleepOnDelay as ISettingRequest).WriteAsync(InputPreheater.SleepOnDelay)));
        }

        public RelayCommand SetAlarmTempCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).AlarmTemp as ISettingRequest).WriteAsync(InputPreheater.AlarmTemp)));
        }

        public RelayCommand SetHighHeatModeCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).HighHeatMode as ISettingRequest).WriteAsync(InputPreheater.HighHeatMode)));
        }

        public RelayCommand SetWorkModeCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).WorkMode as ISettingRequest).WriteAsync(InputPreheater.WorkMode)));
        }

        public RelayCommand SetMaxPowerCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).MaxPower as ISettingRequest).WriteAsync(InputPreheater.MaxPower)));
        }

        public RelayCommand SetMinPowerCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).MinPower as ISettingRequest).WriteAsync(InputPreheater.MinPower)));
        }
        public RelayCommand SetRiseRateCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).RiseRate as ISettingRequest).WriteAsync(InputPreheater.RiseRate)));
        }

        public RelayCommand SetWorkTimeCommand
        {
            get => GetCmd(() => Request(async (t) => await ((t as PreheaterTool).WorkTime as ISettingRequest).WriteAsync(InputPreheater.WorkTime)));
        }

        public PreheaterParameterSettingViewModel()
        {
        }
        /// <summary>
        /// Builds one ParameterSettingViewModel per editable field and puts them in a fresh list;
        /// the order of the Add calls sets the order of the list.
        /// </summary>
        void InputToolChanged(ITool tool)
        {
            var t = tool as PreheaterTool;
            var plist = new List<ParameterSettingViewModel>();

            // Compensate temperature uses the CompensateTemperatures1 option set, while the power
            // limits below share the Powers set.
            plist.Add(new ParameterSettingViewModel(t.CompensateTemp, SettingVm.ConstValues.CompensateTemperatures1, SetCompensateTempCommand));

            plist.Add(new ParameterSettingViewModel(t.WorkMode, SettingVm.ConstValues.WorkModes, SetWorkModeCommand));
            plist.Add(new ParameterSettingViewModel(t.MaxPower, SettingVm.ConstValues.Powers, SetMaxPowerCommand));
            plist.Add(new ParameterSettingViewModel(t.MinPower, SettingVm.ConstValues.Powers, SetMinPowerCommand));
            plist.Add(new ParameterSettingViewModel(t.RiseRate, SettingVm.ConstValues.RiseRates, SetRiseRateCommand));
            // Work time draws its options from WorkTimeTuple rather than a plain list like the
            // other fields.
            plist.Add(new ParameterSettingViewModel(t.WorkTime, SettingVm.ConstValues.WorkTimeTuple, SetWorkTimeCommand));

            // Replaces the whole list rather than editing it, so bindings see a new object each
            // time InputTool changes.
            ParamSettingVms = plist;
        }





        /// <summary>
        /// Every command goes through this helper, so the flag passed as true applies to all of
        /// them alike.
        /// </summary>
        void Request(Func<ITool, Task<object>> request)
        {
            SettingVm.RequestAsync(this, request, true);
        }
        /// <summary>
        /// Index 0 writes one value, index 1 writes two and index 2 writes four; any other index
        /// sends nothing.
        /// </summary>
        void SetQuickValue(int index)
        {
            if (index == 0)
            {
                Request(async (t) => await ((t as PreheaterTool).QuickTemp1 as ISettingRequest).WriteAsync(InputPreheater.QuickTemp1));
            }
            else if (index == 1)
            {
                // Gear 2 writes its temperature and then its work time inside one request, so the
                // two writes run one after the other.
                Request(async (tool) =>
                {
                    var requests = new List<Func<ITool, Task<object>>>();
                    ModbusResponse resp = null;
                    requests.Add(async (t) => await ((t as PreheaterTool).QuickTemp2 as ISettingRequest).WriteAsync(InputPreheater.QuickTemp2));
                    requests.Add(async (t) => await ((t as PreheaterTool).QuickWorkTime2 as ISettingRequest).WriteAsync(InputPreheater.QuickWorkTime2));
                    foreach (var request in requests)
                    {
                        // A result that is not a ModbusResponse becomes null and ends the chain.
                        // For example, if the QuickTemp2 write returns no WriteResp,
                        // QuickWorkTime2 is never written.
                        resp = await request(tool) as ModbusResponse;
                        if (resp == null || resp.WriteResp == null)
                            break;
                    }
                    // Returns the last response tried: the first failure, or the final write's
                    // response when all succeed.
                    return resp;
                });
            }
            else if (index == 2)
            {
                // Gear 3 has two stages; each stage's temperature is written before its work time,
                // stage 1 before stage 2.
                Request(async (tool) =>
                {
                    var requests = new List<Func<ITool, Task<object>>>();
                    ModbusResponse resp = null;
                    requests.Add(async (t) => await ((t as PreheaterTool).QuickTemp3_1 as ISettingRequest).WriteAsync(InputPreheater.QuickTemp3_1));
                    requests.Add(async (t) => await ((t as PreheaterTool).QuickWorkTime3_1 as ISettingRequest).WriteAsync(InputPreheater.QuickWorkTime3_1));
                    requests.Add(async (t) => await ((t as PreheaterTool).QuickTemp3_2 as ISettingRequest).WriteAsync(InputPreheater.QuickTemp3_2));
                    requests.Add(async (t) => await ((t as PreheaterTool).QuickWorkTime3_2 as ISettingRequest).WriteAsync(InputPreheater.QuickWorkTime3_2));
                    foreach (var request in requests)
                    {
                        resp = await request(tool) as ModbusResponse;
                        // A failure at any of the four writes skips the rest, so a failed third
                        // write leaves stage 2's work time unchanged.
                        if (resp == null || resp.WriteResp == null)
                            break;
                    }
                    return resp;
                });
            }
        }
    }
}
