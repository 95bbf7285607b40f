/*
 * Backs the tool settings screen by building a fixed set of setting view models, wiring them to
 * template tools on a placeholder device, and rebuilding the Settings list from whichever device
 * raises a tools-updated refresh. Each ToolSetting in that list holds the setting view models
 * whose ToolType matches its tool, and its IsSelected state decides which tools receive writes.
 * RequestAsync runs a caller-supplied writer on every matching tool of the selected devices in
 * turn and reports the outcome through ResponseInfo, which also opens the response popup. Changing
 * the selected group of an Air tool also switches the UI page on the selected devices.
 */
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Extention;
using Beldebex.Language;
using Beldebex.Machine;
using Beldebex.Machine.Requesters;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace BraroTia.ViewModel.Settings
{
    public class SettingViewModel : ViewModelBase
    {
        private byte[] _ToolTypes;

        private ITool[] _Tools;
        /// <summary>
        /// These instances are shared across all rebuilds and re-pointed at each new tool, so if a
        /// tool type appears twice on one device, every matching view model ends up on the later
        /// tool.
        /// </summary>
        private ISettingViewModel[] _SettingVms;

        public IDevice DummyDevice { get; private set; }
        public DeviceParameterSettingViewModel DeviceSettingVm { get; private set; }

        public ObservableCollection<ToolSetting> Settings { get; } = new ObservableCollection<ToolSetting>();

        public ToolSetting SelectedSetting
        {
            get
            {
                // Indexes Settings directly, so this is only valid while SelectedToolIndex lies
                // within the list; the collection indexer throws otherwise.
                return this.Settings[this.SelectedToolIndex];
            }
        }

        private int _SelectedToolIndex;
        public int SelectedToolIndex
        {
            get
            {
                return this._SelectedToolIndex;
            }
            set
            {
                // IsSelected is tri-state: null marks the current tool, false means unselected,
                // true means explicitly selected. Leaving a tool turns its null back to false, and
                // a true is left as it is.
                if (this._SelectedToolIndex >= 0
                    && this._SelectedToolIndex < this.Settings.Count
                    && this.Settings[this._SelectedToolIndex].IsSelected == null)
                {
                    this.Settings[this._SelectedToolIndex].IsSelected = false;
                }
                this._SelectedToolIndex = value;
                base.RaisePropertyChanged(() => this.SelectedToolIndex);
                base.RaisePropertyChanged(() => this.SelectedSetting);
                // The incoming tool is marked null only if it was false, and only after the change
                // notifications have gone out.
                if (value >= 0
                    && value < this.Settings.Count
                    && this.Settings[value].IsSelected == false)
                {
                    this.Settings[value].IsSelected = null;
                }
            }
        }

        private bool _IsOpenRespPopup;
        public bool IsOpenRespPopup
        {
            get
            {
                return this._IsOpenRespPopup;
            }
            set
            {
                this._IsOpenRespPopup = value;
                base.RaisePropertyChanged(() => this.IsOpenRespPopup);
            }
        }

        private string _ResponseInfo;
        public string ResponseInfo
        {
            get
            {
                return this._ResponseInfo;
            }
            set
            {
                this._ResponseInfo = value;
                base.RaisePropertyChanged(() => this.ResponseInfo);
                // Every assignment reopens the popup, even when the text is unchanged.
                this.IsOpenRespPopup = true;
            }
        }

        private LanguageManager _LanuageManager;


        public ConstValues ConstValues { get; private set; }
        public DevicesViewModel DevicesVm { get; private set; }

        public SettingViewModel(IRequester[] requesters
            , DevicesViewModel devicesViewModel
            , ConstValues constValues)
        {
            // There is one view model per settings group, and each is matched to tools by its
            // ToolType, both here and in UpdateToolSettings.
            this._SettingVms = new ISettingViewModel[]
            {
                    new AirCommonSettingViewModel()
                    , new AirProfileSettingViewModel()
                    , new AirParameterSettingViewModel()
                    , new SolderCommonSettingViewModel()
                    , new SolderParameterSettingViewModel()
                    , new SolderingMachineCommonSettingViewModel()
                    , new SolderingMachineParameterSettingViewModel()
                    , new IonizerCommonSettingViewModel()
                    , new PreheaterCommonSettingViewModel()
                    , new PreheaterParameterSettingViewModel()
            };

            this._LanuageManager = App.Services.GetInstance<LanguageManager>();

            // 参数设置
            {
                IRequester requester = requesters.Where(r => r.Version == "2").FirstOrDefault();
                DeviceSettingVm = new DeviceParameterSettingViewModel()
                {
                    SettingVm = this,
                };
            }

            this.DevicesVm = devicesViewModel;
            this.ConstValues = constValues;
            {
                IRequester requester = requesters.Where(r => r.Version == "0.3").FirstOrDefault();
                // The placeholder device stands in before any real device reports its tools; its
                // requester is the one with Version "0.3", or null if none matches.
                this.DummyDevice = new Device(null, requester, 1);
                this.DummyDevice.ToolTypes.Value = new byte[] { 1, 0, 0, 0, 0, 0 };
                // There is one template tool per type, all owned by the placeholder device; only
                // the Air tool is added to its Tools, so only that tool can reach the initial
                // Settings list.
                this._Tools = new ITool[]
                {
                    new AirTool(this.DummyDevice),
                    new SolderTool(this.DummyDevice),
                    new SolderingMachineTool(this.DummyDevice),
                    new IonizerTool(this.DummyDevice),
                    new PreheaterTool(this.DummyDevice)
                };
                this.DummyDevice.Tools.Add(this._Tools[0]);
                this.DummyDevice.InitializeSettings();
            }

            // InputTool is assigned once here, whereas Tool is reassigned on every rebuild in
            // UpdateToolSettings.
            foreach (ITool tool in this._Tools)
            {
                tool.InitializeSettings();

                foreach (ISettingViewModel svm in this._SettingVms)
                {
                    if (svm.ToolType == tool.Type)
                    {
                        svm.SettingVm = this;
                        svm.InputTool = tool;
                    }
                }
            }

            // Refreshing is subscribed on the Device type, so a ToolsUpdated refresh from any
            // device replaces the list with that device's tools; the handler is never removed.
            Device.Refreshing += (s, e) =>
            {
                if (e.State == RefreshState.ToolsUpdated)
                {
                    this.UpdateToolSettings(s as IDevice);
                }
            };
            this.UpdateToolSettings(this.DummyDevice);

        }

        private async void OnToolSettingPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var ts = sender as ToolSetting;
            switch (e.PropertyName)
            {
                case nameof(ToolSetting.SelectedIndex):
                    int index = ts.SelectedIndex;
                    // Air groups map to a UI page: 1 for a Profile group, 0 otherwise. A write
                    // happens only when the owner device's current page differs, e.g. with page 0,
                    // selecting a Profile group writes 1.
                    if (ts.Tool.Type == ToolType.Air
                        && index >= 0
                        && this.DevicesVm.Model.Count > 0
                        && ts.Tool.OnwerDevice.UiPage.Value != null
                        && (int)ts.Tool.OnwerDevice.UiPage.Value != (ts.Groups[index].GroupType == SettingGroupType.Profile ? 1 : 0))
                    {
                        var devices = this.DevicesVm.Model.Selecteds;

                        // The page is written to every selected device, one after another, not
                        // only to the tool's owner.
                        foreach (var d in devices)
                        {
                            await ((ISettingRequest)d.UiPage).WriteAsync(ts.Groups[index].GroupType == SettingGroupType.Profile ? 1 : 0);
                        }
                    }
                    break;
            }
        }
        private void UpdateToolSettings(IDevice device)
        {
            byte[] toolTypes = device.ToolTypes.Value as byte[];

            // Remembers the current selection before Clear so it can be restored after the
            // rebuild; a negative index counts as 0.
            int selectedIndex = this.SelectedToolIndex >= 0 ? this.SelectedToolIndex : 0;
            this.DeviceSettingVm.Device = device;
            if (device == null)
            {
                return;
            }
            this._ToolTypes = toolTypes;
            this.Settings.Clear();
            foreach (ITool tool in device.Tools)
            {
                // Tools of type 0 are left out, so a position in Settings need not equal the
                // tool's position in device.Tools.
                if (tool.Type == 0)
                {
                    continue;
                }
                var toolSetting = new ToolSetting() { Tool = tool, SettingVm = this };
                toolSetting.PropertyChanged += this.OnToolSettingPropertyChanged;
                var svs = this._SettingVms.Where(s => s.ToolType == tool.Type);
                foreach (var viewmodel in svs)
                {
                    viewmodel.Tool = tool;
                    toolSetting.Groups.Add(viewmodel);
                }
                this.Settings.Add(toolSetting);
            }
            // Keeps the placeholder device using the same requester as the last device shown.
            if (device.Requester != this.DummyDevice.Requester)
            {
                this.DummyDevice.Requester = device.Requester;
            }

            // E.g. a previous index of 2 with three rebuilt entries stays 2; with two entries it
            // falls back to 0; with none the index is left unchanged.
            if (selectedIndex < this.Settings.Count)
            {
                this.SelectedToolIndex = selectedIndex;
            }
            else if (this.Settings.Count > 0)
            {
                this.SelectedToolIndex = 0;
            }


        }

        public async Task<Dictionary<object, ITool>> RequestAsync(ISettingViewModel settingViewModel, Func<ITool, Task<object>> writer, bool popupTip = true)
        {
            // Returns null rather than an empty dictionary when no device exists, so callers must
            // check for null.
            if (this.DevicesVm.Model.Count == 0)
            {
                if (popupTip)
                {
                    this.ResponseInfo = this._LanuageManager.GetStringValue("NoDevice");
                }
                return null;
            }

            var results = await this.RequestForSelectedDevicesAsync(settingViewModel, writer);

            // Counts keys whose WriteResp is set; every key is expected to be a ModbusResponse.
            int successCount = results.Where(p => (p.Key as ModbusResponse).WriteResp != null).Count();

            if (popupTip)
            {
                string msg = "";
                if (results.Count == 0)  //未选择设备
                {
                    msg = this._LanuageManager.GetStringValue("PleaseSelectTool");
                }
                else //设置成功 X 台
                {
                    // E.g. three responses of which two wrote give format arguments 2 and 3; a
                    // single failed response also appends its Describe text.
                    msg = string.Format(this._LanuageManager.GetStringValue("SetSuccessfulNItems"), successCount, results.Count);
                    if (results.Count == 1
                        && successCount == 0
                        )
                    {
                        msg += "\r\n" + (results.First().Key as ModbusResponse).Describe;
                    }
                }
                this.ResponseInfo = msg;
            }
            return results;
        }

        public async Task<Dictionary<object, ITool>> RequestForSelectedDevicesAsync(ISettingViewModel settingViewModel, Func<ITool, Task<object>> writer)
        {
            var type = settingViewModel.ToolType;

            var devices = this.DevicesVm.Model.Selecteds;
            Dictionary<object, ITool> results = new Dictionary<object, ITool>();
            foreach (var device in devices)
            {
                foreach (var tool in device.Tools)
                {
                    if (tool.Type != type)
                    {
                        continue;
                    }
                    //第一排工具的图标
                    if (type != 0)
                    {
                        // Tools of nonzero type are matched to Settings by their Index.
                        // Out-of-range tools are skipped, and so are tools whose entry is false
                        // unless it is the current tool; true and null both pass.
                        if (tool.Index >= this.Settings.Count)
                        {
                            continue;
                        }
                        if (this.Settings[tool.Index].IsSelected == false && tool.Index != this.SelectedToolIndex)
                        {
                            continue;
                        }
                    }
                    // Each writer call is awaited in turn, and a null result becomes a
                    // NotSupportFunction response carrying the device address, so every visited
                    // tool contributes one result.
                    object resp = await writer(tool) ?? new ModbusResponse((byte)(int)tool.OnwerDevice.Address.Value, 0, ModbusException.NotSupportFunction, "不支持该功能。", null);
                    // Responses serve as dictionary keys, so the writer must return a distinct
                    // object per tool; a repeated key makes Add throw.
                    results.Add(resp, tool);
                }
            }
            return results;
        }
    }
}
