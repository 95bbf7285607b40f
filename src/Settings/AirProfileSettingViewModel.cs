/*
 * Backs the air tool's profile settings page. A profile of up to nine nodes (temperature, air
 * level, duration) is edited in a grid and drawn as two chart series plotted against cumulative
 * time. Reading writes the chosen profile id to the device, then decodes the returned profile
 * bytes. Writing packs the grid back into the same 6-bytes-per-node layout. Run, stop and write go
 * through SettingVm.RequestAsync, and device-selection messages reset the chart's Y maximum for
 * the device's temperature unit.
 */
using Beldebex.Extention.Tokens;
using Beldebex.Machine;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using Extention;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using LiveCharts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BraroTia.ViewModel.Settings
{
    public class AirProfileSettingViewModel : ViewModelBase, ISettingViewModel
    {
        public SettingGroupType GroupType => SettingGroupType.Profile;

        public ToolType ToolType => ToolType.Air;

        public ITool InputTool { get; set; }

        public ITool Tool { get; set; }

        public SettingViewModel SettingVm { get; set; }

        /// <summary>
        /// Both casts yield null when the tool isn't an AirTool.
        /// </summary>
        public AirTool InputAir => InputTool as AirTool;

        public AirTool Air => Tool as AirTool;

        /// <summary>
        /// Selectable profile ids 1 through 25, in one static array shared by every instance.
        /// </summary>
        public static int[] ProfileIds { get; } = Enumerable.Range(1, 25).ToArray<int>();

        private bool _IsVisiableTempProfile;
        public bool IsVisiableTempProfile
        {
            set
            {
                _IsVisiableTempProfile = value;
                RaisePropertyChanged();
            }
            get => _IsVisiableTempProfile;
        }

        private bool _IsVisiableAirLevelProfile;
        public bool IsVisiableAirLevelProfile
        {
            set
            {
                _IsVisiableAirLevelProfile = value;
                RaisePropertyChanged();
            }
            get => _IsVisiableAirLevelProfile;
        }

        private int _SelectedId;
        public int SelectedId
        {
            set
            {
                _SelectedId = value;
                RaisePropertyChanged();
            }
            get => _SelectedId;
        }

        private List<ProfileNodeModel> _ProfileNodes;
        public List<ProfileNodeModel> ProfileNodes
        {
            set
            {
                _ProfileNodes = value;
                RaisePropertyChanged();
            }
            get => _ProfileNodes;
        }

        private double _XMinValue;
        public double XMinValue
        {
            set
            {
                _XMinValue = value;
                RaisePropertyChanged();
            }
            get => _XMinValue;
        }

        private double _XMaxValue;
        public double XMaxValue
        {
            set
            {
                _XMaxValue = value;
                RaisePropertyChanged();
            }
            get => _XMaxValue;
        }

        private double _YMinValue;
        public double YMinValue
        {
            set
            {
                _YMinValue = value;
                RaisePropertyChanged();
            }
            get => _YMinValue;
        }

        private double _YMaxValue;
        public double YMaxValue
        {
            set
            {
                _YMaxValue = value;
                RaisePropertyChanged();
            }
            get => _YMaxValue;
        }

        private double _YStep;
        public double YStep
        {
            set
            {
                _YStep = value;
                RaisePropertyChanged();
            }
            get => _YStep;
        }

        /// <summary>
        /// Each series starts with an origin point, followed by one point per node at that node's
        /// cumulative end time.
        /// </summary>
        public IChartValues TempValues { get; } = new ChartValues<MeasureModel>();

        public IChartValues AirLevelValues { get; } = new ChartValues<MeasureModel>();

        public AirProfileSettingViewModel()
        {
            // Both messages lead to UpdateTempUnit, so selecting a device or changing its
            // temperature unit rescales the Y axis.
            Messenger.Default.Register<PropertyChangedMessage<IDevice>>(this, MessengerToken.SelectDevice, msg => MsgSettingOpenUpdateTempUnitHandler(msg.NewValue));
            Messenger.Default.Register<IDevice>(this, MessengerToken.SelectedDeviceTempUnitChanged, MsgDeviceSettingReportTempUnitSuccessHandler);
        }

        /// <summary>
        /// X maximum used whenever there is no curve to draw.
        /// </summary>
        static readonly int _DefaultChartAxisXMaxValue = 100;

        private RelayCommand<MouseEventArgs> _MouseMoveCommand;
        public RelayCommand<MouseEventArgs> MouseMoveCommand => _MouseMoveCommand ?? (_MouseMoveCommand = new RelayCommand<MouseEventArgs>(e =>
        {
        }));

        private RelayCommand<DataGridCellEditEndingEventArgs> _DataGrid_CellEditEndingCommand;
        /// <summary>
        /// Rebuilds both chart series from the grid, reusing existing points where it can instead
        /// of clearing them.
        /// </summary>
        public RelayCommand<DataGridCellEditEndingEventArgs> DataGrid_CellEditEndingCommand => _DataGrid_CellEditEndingCommand ?? (_DataGrid_CellEditEndingCommand = new RelayCommand<DataGridCellEditEndingEventArgs>(async e =>
        {
            // ticks[i] is the running total of durations through node i. For durations 10, 20, 15
            // it is 10, 30, 45.
            var ticks = new int[ProfileNodes.Count];
            int tmp = 0;
            int nodeCount = 0;
            int i = 0;
            await TaskEx.Run(() =>
            {
                for (i = 0; i < ProfileNodes.Count; i++)
                {
                    var node = ProfileNodes[i];
                    tmp += node.Duration;
                    ticks[i] = tmp;
                    // nodeCount ends as one past the last node with any nonzero field, so all-zero
                    // rows before that node still count.
                    if(node.Duration != 0 || node.Temp != 0 || node.AirLevel != 0)
                        nodeCount = i + 1;
                }
            });

            // With no meaningful node, the chart empties and the X axis returns to its default.
            if (nodeCount == 0)
            {
                TempValues.Clear();
                AirLevelValues.Clear();
                XMaxValue = _DefaultChartAxisXMaxValue;
                return;
            }

            // Leaves 5% headroom after the last node's end time and truncates the result. For 45
            // this gives (int)47.25 = 47.
            XMaxValue = (int)(ticks[nodeCount - 1] * 1.05);
            // Drops surplus points so each series holds at most the origin plus nodeCount points.
            // Both series are kept the same length.
            while (TempValues.Count > nodeCount + 1)
            {
                TempValues.RemoveAt(TempValues.Count - 1);
                AirLevelValues.RemoveAt(AirLevelValues.Count - 1);
            }
            // Point i+1 belongs to node i. After this loop, i is the index of the first node that
            // has no point yet, or 0 when the series is empty.
            for (i = 0; i < TempValues.Count - 1; i++)
            {
                var node = ProfileNodes[i];
                (TempValues[i + 1] as MeasureModel).Time = ticks[i];
                (TempValues[i + 1] as MeasureModel).Value = node.Temp;
                (AirLevelValues[i + 1] as MeasureModel).Time = ticks[i];
                (AirLevelValues[i + 1] as MeasureModel).Value = node.AirLevel;
            }
            // An empty series gets its origin point first, so the later node points still land at
            // index i+1.
            if(TempValues.Count == 0)
            {
                TempValues.Add(new MeasureModel());
                AirLevelValues.Add(new MeasureModel());
            }
            // Appends points for the remaining nodes, continuing from the i left by the update
            // loop. With three existing points and nodeCount 4, nodes 0 and 1 are updated and
            // nodes 2 and 3 are appended.
            for (; i < nodeCount; i++)
            {
                var node = ProfileNodes[i];
                TempValues.Add(new MeasureModel { Time = ticks[i], Value = node.Temp });
                AirLevelValues.Add(new MeasureModel { Time = ticks[i], Value = node.AirLevel });
            }
        }));

        private RelayCommand _Cmd1;
        /// <summary>
        /// The command returns at the read's first wait, before the read ends. A failed read shows
        /// its error in the response popup.
        /// </summary>
        public RelayCommand GetProfileParamCommand => _Cmd1 ?? (_Cmd1 = new RelayCommand(async () => {
            try
            {
                await ReadProfileAsync();
            }
            catch (Exception err)
            {
                SettingVm.ResponseInfo = err.Message;
            }
        }));

        private RelayCommand _Cmd2;
        /// <summary>
        /// WriteProfileAsync runs synchronously here. It only packs the bytes and hands the device
        /// write to Request.
        /// </summary>
        public RelayCommand SetProfileParamCommand => _Cmd2 ?? (_Cmd2 = new RelayCommand(WriteProfileAsync));

        private RelayCommand _Cmd3;
        public RelayCommand RunProfileCommand => _Cmd3 ?? (_Cmd3 = new RelayCommand(() =>
        {
            Request(async t =>
            {
                // The run value written to the switch depends on the requester version: 0xFF00 for
                // "0.3" or "0.4", otherwise 0x0001.
                return await ((t as AirTool).Switch as ISettingRequest).WriteAsync(t.OnwerDevice.Requester.Version == "0.3" || t.OnwerDevice.Requester.Version == "0.4" ? 0xFF00 : 0x0001);
            });
        }));

        private RelayCommand _Cmd4;
        public RelayCommand StopRunProfileCommand => _Cmd4 ?? (_Cmd4 = new RelayCommand(() =>
        {
            Request(async t =>
            {
                return await ((t as AirTool).Switch as ISettingRequest).WriteAsync(0x0000);
            });
        }));

        /// <summary>
        /// The returned task is not awaited, so callers continue right away. The delegate gets
        /// whichever tool RequestAsync passes to it.
        /// </summary>
        void Request(Func<ITool, Task<object>> request)
        {
            SettingVm.RequestAsync(this, request, true);
        }

        async Task ReadProfileAsync()
        {
            var list = new List<ProfileNodeModel>();
            int sum = 0;

            // The air tool comes from the currently selected device, not from Tool or InputTool.
            var dev = App.Locator.Devices.Model.Selected;
            var tool = dev?.Tools.Where(t => t.Type == ToolType.Air).FirstOrDefault();
            var air = tool as AirTool;

            // The chart and grid are reset before any device traffic. A failed or empty read
            // therefore leaves nine blank rows and no curve.
            TempValues.Clear();
            AirLevelValues.Clear();
            XMaxValue = _DefaultChartAxisXMaxValue;

            for (int i = 0; i < 9; ++i)
            {
                list.Add(new ProfileNodeModel(i + 1));
            }
            ProfileNodes = list;

            if (air == null)
            {
                SettingVm.ResponseInfo = "无设备。";
                return;
            }

            // The profile id must be written before ProfileParam is read. A null response at
            // either step ends the read without a message.
            var resp = await (air.WorkProfileId as ISettingRequest).WriteAsync(SelectedId);
            if (resp == null || resp.WriteResp == null)
            {
                return;
            }
            resp = await air.ProfileParam.ReadAsync();
            if (resp == null || resp.ReadResp == null)
            {
                return;
            }
            var data = resp.ReadResp.Data;
            // Byte 1 holds the node count and byte 0 is not used here. Nodes start at offset 2 and
            // take 6 bytes each.
            int nodeCount = data[1];

            for (int i = 0; i < nodeCount; ++i)
            {
                int j = 2 + i * 6;
                var node = new ProfileNodeModel(i + 1);
                // Each field is big-endian 16-bit. For example, bytes 0x01 0x2C give 300.
                node.Temp = (data[j] << 8) + data[j + 1];
                node.AirLevel = (data[j + 2] << 8) + data[j + 3];
                node.Duration = (data[j + 4] << 8) + data[j + 5];
                // Decoded nodes replace the placeholders in place. List<T> raises no change
                // notification for this.
                list[i] = node;
            }
            if (nodeCount < 0)
            {
                SettingVm.ResponseInfo = $"读取成功{0}个。共{1}个。";
                return;
            }
            if (nodeCount == 0)
            {
                SettingVm.ResponseInfo = $"读取成功{nodeCount}个。共{nodeCount}个。\n无曲线数据。";
                return;
            }

            // The read path starts both curves at time 0 with value 80.
            TempValues.Add(new MeasureModel { Time = 0, Value = 80 });
            AirLevelValues.Add(new MeasureModel { Time = 0, Value = 80 });
            for (int k = 0; k < nodeCount; ++k)
            {
                var node = list[k];
                sum += node.Duration;

                TempValues.Add(new MeasureModel { Time = sum, Value = node.Temp });
                AirLevelValues.Add(new MeasureModel { Time = sum, Value = node.AirLevel });
            }
            // Same 5% headroom as the grid-edit path. A total of 200 gives 210.
            XMaxValue = (int)(sum * 1.05);

            // Assigns a new list instance, different from the one bound at the start, so the grid
            // picks up the in-place replacements.
            ProfileNodes = new List<ProfileNodeModel>(list);
            SettingVm.ResponseInfo = $"读取成功{nodeCount}个。共{nodeCount}个。";
        }

        void WriteProfileAsync()
        {
            // 56 bytes covers the 2 header bytes plus nine nodes of 6 bytes each. Bytes not filled
            // stay zero.
            byte[] data = new byte[7 * 8];
            var list = ProfileNodes;

            data[0] = (byte)SelectedId;
            data[1] = (byte)list.Count;
            for (int i = 0; i < list.Count; ++i)
            {
                var node = list[i];
                // Packing stops at the first all-zero node, which then sets the count. With nodes
                // A, B, zero, C, only A and B are sent and the count is 2. The chart path, by
                // contrast, counts up to the last nonzero node.
                if (node.Duration == 0 && node.Temp == 0 && node.AirLevel == 0)
                {
                    data[1] = (byte)i;
                    break;
                }
                int j = 2 + i * 6;
                // Values are written big-endian, and only the low 16 bits of each value are kept.
                data[j++] = (byte)(node.Temp >> 8);//h
                data[j++] = (byte)node.Temp;       //l
                data[j++] = (byte)(node.AirLevel >> 8);
                data[j++] = (byte)node.AirLevel;
                data[j++] = (byte)(node.Duration >> 8);
                data[j++] = (byte)node.Duration;
            }
            Request(async t =>
            {
                return await ((t as AirTool).ProfileParam as ISettingRequest).WriteAsync(data);
            });
        }

        private void MsgSettingOpenUpdateTempUnitHandler(IDevice msg)
        {
            UpdateTempUnit(msg);
        }

        private void MsgDeviceSettingReportTempUnitSuccessHandler(IDevice msg)
        {
            UpdateTempUnit(msg);
        }

        void UpdateTempUnit(IDevice device)
        {
            if (device != null)
            {
                // The Y maximum is 600 when the device's unit setting reads as 0 and 1112
                // otherwise. A null device leaves the axis unchanged.
                YMaxValue = Setting.GetIntOrDefault(device.Unit) == 0 ? 600 : 1112;
            }
        }
    }
}
