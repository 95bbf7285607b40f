/*
 * Sends preheater settings to a machine from a settings page. Each command wraps an async write in
 * a delegate that receives a tool and hands it to SettingVm.RequestAsync through Request. The
 * register written belongs to the tool passed into that delegate, while the value comes from
 * InputTool viewed as a PreheaterTool. SettingVm must be assigned before any command executes,
 * since Request dereferences it. Temperature commands write to the SetTemp register, and switch
 * commands write 1 to open and 0 to close.
 */
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using GalaSoft.MvvmLight.Command;
using System;

namespace BraroTia.ViewModel.Settings
{
    class PreheaterCommonSettingViewModel : Extention.ViewModelBaseEx, ISettingViewModel
    {
        /// <summary>
        /// Constant, independent of the assigned tools, and read together with ToolType below.
        /// </summary>
        public SettingGroupType GroupType
        {
            get
            {
                return SettingGroupType.Common;
            }
        }

        public Beldebex.Machine.ToolType ToolType
        {
            get
            {
                return Beldebex.Machine.ToolType.Preheater;
            }
        }

        /// <summary>
        /// Source of every value the commands write. It must hold a PreheaterTool, because
        /// InputPreheater casts with as and reading a property of a null result throws.
        /// </summary>
        public Beldebex.Machine.Tools.ITool InputTool { get; set; }

        private Beldebex.Machine.Tools.ITool _Tool;
        public Beldebex.Machine.Tools.ITool Tool
        {
            get
            {
                return _Tool;
            }
            set
            {
                _Tool = value;
            }
        }

        public SettingViewModel SettingVm { get; set; }

        /// <summary>
        /// Null when InputTool is not a PreheaterTool.
        /// </summary>
        public PreheaterTool InputPreheater
        {
            get
            {
                return this.InputTool as PreheaterTool;
            }
        }

        /// <summary>
        /// Null when Tool is not a PreheaterTool, and no command reads it.
        /// </summary>
        public PreheaterTool Preheater
        {
            get
            {
                return this.Tool as PreheaterTool;
            }
        }

        #region Command

        public RelayCommand SetTempCommand
        {
            get
            {
                // The delegate only queues a request. The tool that receives the write is the one
                // RequestAsync passes to the inner delegate, not necessarily this.Tool.
                return this.GetCmd("SetTempCommand", delegate
                {
                    this.Request(async delegate(ITool t)
                    {
                        var preheater = @t as PreheaterTool;
                        // InputPreheater.SetTemp is read when the inner delegate runs, not when
                        // the command is created, so it carries the input value current at that
                        // moment.
                        ModbusResponse response = await ((ISettingRequest)preheater.SetTemp).WriteAsync(this.InputPreheater.SetTemp);
                        return response;
                    });
                });
            }
        }

        public RelayCommand SetSensorModeCommand
        {
            get
            {
                return this.GetCmd("SetSensorModeCommand", delegate
                {
                    this.Request(async delegate(ITool t)
                    {
                        var preheater = @t as PreheaterTool;
                        ModbusResponse response = await ((ISettingRequest)preheater.SensorMode).WriteAsync(this.InputPreheater.SensorMode);
                        return response;
                    });
                });
            }
        }

        public RelayCommand CallQuick1Command
        {
            get
            {
                // The three quick commands differ only in the index they pass: 0, 1 and 2 select
                // the first, second and third preset.
                return this.GetCmd("CallQuick1Command", delegate()
                {
                    this.CallQuickValue(0);
                });
            }
        }

        public RelayCommand CallQuick2Command
        {
            get
            {
                return this.GetCmd("CallQuick2Command", delegate()
                {
                    this.CallQuickValue(1);
                });
            }
        }

        public RelayCommand CallQuick3Command
        {
            get
            {
                return this.GetCmd("CallQuick3Command", delegate()
                {
                    this.CallQuickValue(2);
                });
            }
        }

        public RelayCommand OpenZoneCommand
        {
            get
            {
                return this.GetCmd("OpenZoneCommand", delegate
                {
                    // Writes 1 to the preheater's own Switch register. The response is boxed to
                    // object to match the Func<ITool, Task<object>> that Request expects.
                    this.Request(async (ITool t) => (object)await ((ISettingRequest)(@t as Beldebex.Machine.Tools.PreheaterTool).Switch).WriteAsync(1));
                });
            }
        }

        public RelayCommand CloseZoneCommand
        {
            get
            {
                return this.GetCmd("CloseZoneCommand", delegate
                {
                    this.Request(async (ITool t) => (object)await ((ISettingRequest)(@t as Beldebex.Machine.Tools.PreheaterTool).Switch).WriteAsync(0));
                });
            }
        }

        public RelayCommand OpenHeatingCommand
        {
            get
            {
                return this.GetCmd("OpenHeatingCommand", delegate
                {
                    // Targets SwitchAll on the tool's OnwerDevice rather than the preheater's
                    // Switch, so the write goes to the owning device instead of a single zone.
                    this.Request(async (ITool t) => (object)await ((ISettingRequest)t.OnwerDevice.SwitchAll).WriteAsync(1));
                });
            }
        }

        public RelayCommand CloseHeatingCommand
        {
            get
            {
                return this.GetCmd("CloseHeatingCommand", delegate
                {
                    this.Request(async (ITool t) => (object)await ((ISettingRequest)t.OnwerDevice.SwitchAll).WriteAsync(0));
                });
            }
        }

        #endregion

        #region Invoke
        private void Request(Func<ITool, System.Threading.Tasks.Task<object>> request)
        {
            // The returned task is not awaited here, so the command handler returns without
            // waiting for the write.
            this.SettingVm.RequestAsync(this, request, true);
        }

        /// <summary>
        /// Writes one of the three preset temperatures from InputPreheater into the target's
        /// SetTemp register. An index outside 0 to 2 matches no branch and sends nothing.
        /// </summary>
        private void CallQuickValue(int index)
        {
            if (index == 0)
            {
                this.Request(async delegate(ITool t)
                {
                    var preheater = @t as PreheaterTool;
                    ModbusResponse response = await ((ISettingRequest)preheater.SetTemp).WriteAsync(this.InputPreheater.QuickTemp1);
                    return response;
                });
                return;
            }
            if (index == 1)
            {
                this.Request(async delegate(ITool t)
                {
                    var preheater = @t as PreheaterTool;
                    ModbusResponse response = await ((ISettingRequest)preheater.SetTemp).WriteAsync(this.InputPreheater.QuickTemp2);
                    return response;
                });
                return;
            }
            if (index == 2)
            {
                this.Request(async delegate(ITool t)
                {
                    var preheater = @t as PreheaterTool;
                    // The third preset reads QuickTemp3_1, not a property named like the other
                    // two.
                    ModbusResponse response = await ((ISettingRequest)preheater.SetTemp).WriteAsync(this.InputPreheater.QuickTemp3_1);
                    return response;
                });
            }
        }
        #endregion
    }
}
