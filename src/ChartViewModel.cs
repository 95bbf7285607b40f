/*
 * Plots the selected device's realtime profile readings on a LiveCharts chart and, when saving is
 * on, appends them to CSV files. A background loop polls about once a second. Each pass reads the
 * values, posts them to the chart on the UI thread and writes one row to the open writer. That
 * writer is shared between the loop and the UI under lock(this), and closing it makes the next
 * saved row open a file again. A device change clears the chart, and a finished refresh of the
 * selected device builds one series per profile name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using Beldebex.Extention.Tokens;
using Beldebex.Language;
using Beldebex.Machine;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;

namespace BraroTia.ViewModel
{
    #region

    /// <summary>
    /// One chart point: Time is the poll tick and Value the reading. The Xy mapper registered in
    /// ChartLoadedCommand puts Time on X and Value on Y, and each change raises PropertyChanged.
    /// </summary>
    public class MeasureModel : ObservableObject
    {
        #region Public Properties

        private int _Time;

        public int Time
        {
            get { return _Time; }
            set
            {
                _Time = value;
                RaisePropertyChanged(() => Time);
            }
        }

        private int _Value;

        public int Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                RaisePropertyChanged(() => Value);
            }
        }

        #endregion
    }

    #endregion

    public partial class ChartViewModel : ViewModelBase
    {
        #region Private Static Fields

        /// <summary>
        /// Series i is drawn with the first color of row i, where i is the position of its name in
        /// the device's realtime profile name list.
        /// </summary>
        private static readonly Color[][] _Colors = new[]
        {
            new[] {Colors.Red, Colors.Pink},
            new[] {Colors.Blue, Colors.LightBlue},
            new[] {Colors.Orange, Colors.LightGoldenrodYellow},
            new[] {Colors.Green, Colors.LightGreen},
            new[] {Colors.Magenta, Colors.LightSeaGreen},
            new[] {Colors.Yellow, Colors.LightYellow}
        };

        #endregion

        #region Private Fields

        private CartesianChart _Chart;

        /// <summary>
        /// Poll counter used as the X value of new points. ClearCommand resets it to 0, and it
        /// advances on the UI thread once for each poll that reaches the chart.
        /// </summary>
        private int _Tick;

        #endregion

        #region Public Properties

        /// <summary>
        /// Width of the visible X window in ticks. It also caps each series at AsixXMax + 1 points,
        /// e.g. 201 points for 200.
        /// </summary>
        public int AsixXMax { get; set; } = 200;

        private bool _IsAutoReadProfile;

        public bool IsAutoReadProfile
        {
            get { return _IsAutoReadProfile; }
            set
            {
                _IsAutoReadProfile = value;
                RaisePropertyChanged(() => IsAutoReadProfile);

                // Sends the new value under the IsAutoReadPofile token to any registered listener.
                Messenger.Default.Send(value, MessengerToken.IsAutoReadPofile);
            }
        }

        private bool _IsAutoSaveProfile;

        public bool IsAutoSaveProfile
        {
            get { return _IsAutoSaveProfile; }
            set
            {
                _IsAutoSaveProfile = value;
                RaisePropertyChanged(() => IsAutoSaveProfile);
            }
        }

        private string _SaveProfileFilePath;

        public string SaveProfileFilePath
        {
            get { return _SaveProfileFilePath; }
            set
            {
                // Setting the same folder again returns here, so the open file is kept and no
                // notification is raised.
                if (value == _SaveProfileFilePath)
                {
                    return;
                }

                // Closing the writer makes the read loop open a file in the new folder, since it
                // reopens whenever the writer is null. The path changes under the same lock, so
                // the loop cannot reopen in the old folder in between.
                lock (this)
                {
                    if (_ProfileStreamWriter != null)
                    {
                        _ProfileStreamWriter.Close();
                        _ProfileStreamWriter = null;
                    }

                    _SaveProfileFilePath = value;
                }

                RaisePropertyChanged(() => SaveProfileFilePath);
            }
        }

        private RelayCommand<RoutedEventArgs> _ChartLoadedCommand;

        public RelayCommand<RoutedEventArgs> ChartLoadedCommand
        {
            get
            {
                return _ChartLoadedCommand ?? (_ChartLoadedCommand = new RelayCommand<RoutedEventArgs>(e =>
                {
                    // Only the first Loaded event configures the chart; later calls keep the first
                    // chart instance.
                    if (_Chart != null)
                    {
                        return;
                    }

                    _Chart = e.Source as CartesianChart;
                    var mapper = Mappers.Xy<MeasureModel>()
                        .X(model => model.Time)
                        .Y(model => model.Value);

                    // Registers the mapper globally for MeasureModel, so any chart plotting
                    // MeasureModel values uses Time as X and Value as Y.
                    Charting.For<MeasureModel>(mapper);
                    // The initial view runs X from 0 to AsixXMax in steps of 20 and Y from 0 to
                    // 600 in steps of 50. _UpdateTempUnit later replaces the Y range once a device
                    // is selected.
                    _Chart.AxisX[0].MinValue = 0;
                    _Chart.AxisX[0].MaxValue = AsixXMax;
                    _Chart.AxisX[0].Separator.Step = 20;
                    _Chart.AxisY[0].MinValue = 0;
                    _Chart.AxisY[0].MaxValue = 600;
                    _Chart.AxisY[0].Separator.Step = 50;
                }));
            }
        }

        private RelayCommand _ClearCommand;

        public RelayCommand ClearCommand
        {
            get
            {
                return _ClearCommand ?? (_ClearCommand = new RelayCommand(() =>
                {
                    // Restarting the tick at 0 matches the reset X window, so the next point plots
                    // at the left edge again. Series.Clear removes the series themselves, and they
                    // return only when _ProcRefreshDeviceMessage adds them.
                    _Tick = 0;
                    if (_Chart != null)
                    {
                        _Chart.Series.Clear();
                        _Chart.AxisX[0].MinValue = 0;
                        _Chart.AxisX[0].MaxValue = AsixXMax;
                    }
                }));
            }
        }

        private Point _ChartMousePoint;

        public Point ChartMousePoint
        {
            get { return _ChartMousePoint; }
            set
            {
                _ChartMousePoint = value;
                RaisePropertyChanged(() => ChartMousePoint);
            }
        }

        private RelayCommand<MouseEventArgs> _MouseMoveCommand;

        public RelayCommand<MouseEventArgs> MouseMoveCommand
        {
            get
            {
                return _MouseMoveCommand ??
                       (_MouseMoveCommand = new RelayCommand<MouseEventArgs>(e =>
                       {
                           try
                           {
                               // Converts the pixel position to chart values on the first X and Y
                               // axis. Any exception, such as when _Chart is still null before
                               // loading, is swallowed and the previous point stays.
                               ChartMousePoint = _Chart.ConvertToChartValues(e.GetPosition(_Chart), 0, 0);
                           }
                           catch (Exception)
                           {
                               // ignored
                           }
                       }));
            }
        }

        private RelayCommand _SelectProfileFileSavePathCommand;

        public RelayCommand SelectProfileFileSavePathCommand
        {
            get
            {
                return _SelectProfileFileSavePathCommand ?? (_SelectProfileFileSavePathCommand = new RelayCommand(() =>
                {
                    // The dialog opens in the current folder. Choosing OK goes through the
                    // SaveProfileFilePath setter, which closes the open writer so the next row
                    // starts a file in the new folder.
                    var dialog = new System.Windows.Forms.FolderBrowserDialog()
                    {
                        Description = App.Services.GetInstance<LanguageManager>().GetStringValue("PleaseSelectDirectorySaveCurveFile"),
                        SelectedPath = SaveProfileFilePath,
                        ShowNewFolderButton = true
                    };

                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    else
                    {
                        SaveProfileFilePath = dialog.SelectedPath;
                    }
                }));
            }
        }

        private RelayCommand _MouseRightButtonDownCommand;

        public RelayCommand MouseRightButtonDownCommand
        {
            get
            {
                return _MouseRightButtonDownCommand ?? (_MouseRightButtonDownCommand = new RelayCommand(() =>
                {
                    // Starting a process with a folder path opens that folder in the shell's file
                    // browser.
                    Process.Start(SaveProfileFilePath);
                }));
            }
        }

        public DevicesViewModel DevicesVm { get; private set; }
        #endregion

        #region Private Methods

        private void ChartViewModel_Changed(object sender, LanguageChangedEventHandler e)
        {
            // set series title
            var device = DevicesVm.Model.Selected;
            if (device != null && _Chart != null)
            {
                var profileNames = (device as IProfile).GetRealtimeProfileNames();

                for (int i = 0; i < _Chart.Series.Count && i < profileNames.Count; ++i)
                {
                    var series = _Chart.Series[i] as LineSeries;
                    if (series != null)
                    {
                        series.Title = profileNames[i];
                    }
                }
            }
        }

        /// <summary>
        /// Resets the chart for a newly selected or refreshed device and closes the CSV writer, so
        /// the next saved row goes through _OpenProfileFile again. A null device still clears the
        /// chart and closes the writer.
        /// </summary>
        private void _Update(IDevice device)
        {
            // clear chart
            ClearCommand.Execute(null);
            _UpdateTempUnit(device);

            // close stream
            if (_ProfileStreamWriter != null)
            {
                lock (this)
                {
                    _ProfileStreamWriter.Close();
                    _ProfileStreamWriter = null;
                }
            }
        }

        /// <summary>
        /// Called when the selected device finishes refreshing. After the reset it adds one line
        /// series per realtime profile name, in list order, so _ReadTask plots node key i into
        /// series i.
        /// </summary>
        private void _ProcRefreshDeviceMessage(IDevice device)
        {
            _Update(device);

            if (device == null)
            {
                return;
            }

            // add series
            var profileNames = (device as IProfile).GetRealtimeProfileNames();
            for (int i = 0; i < profileNames.Count; ++i)
            {
                _AddLineSeries(profileNames[i], _Colors[i][0]);
            }
        }

        /// <summary>
        /// Sets the Y range from the device's second tool. An Ionizer gets -100..100; otherwise the
        /// range is 0..600 when the device's Unit setting is 0 and 0..1112 for any other value.
        /// With no loaded chart, or fewer than two tools, the range stays as it is.
        /// </summary>
        private void _UpdateTempUnit(IDevice device)
        {
            if (_Chart != null && device != null && device.Tools.Count >= 2)
            {
                if (device.Tools[1].Type == ToolType.Ionizer)
                {
                    _Chart.AxisY[0].MinValue = -100;
                    _Chart.AxisY[0].MaxValue = 100;
                }
                else
                {
                    _Chart.AxisY[0].MinValue = 0;
                    _Chart.AxisY[0].MaxValue = Setting.GetIntOrDefault(device.Unit) == 0 ? 600 : 1112;
                }
            }
        }

        #region File Write

        private string _ProfileFilePath;
        private StreamWriter _ProfileStreamWriter;

        /// <summary>
        /// Creates a CSV named Device{address},{model},{time stamp},{session name}.csv and writes
        /// the header "Time" followed by ",name" for each profile name. If that name already
        /// exists, it waits 100 ms and builds a new stamp, for up to three tries. After three taken
        /// names it returns false and no writer is open.
        /// </summary>
        private bool _CreateProfileFile(IDevice device)
        {
            for (int i = 0; i < 3; ++i)
            {
                // FFFFFF drops trailing zeros of the fraction, so the last part of the stamp has
                // zero to six digits; the [\d]* in _OpenProfileFile's pattern accepts that.
                var path = Path.Combine(SaveProfileFilePath, string.Format("Device{0},{1},{2},{3}.csv", device.Address, device.Model, DateTime.Now.ToString("yyyyMMdd-HHmmss-FFFFFF"), device.Session?.Name));
                if (!File.Exists(path))
                {
                    _ProfileStreamWriter = new StreamWriter(path, false, Encoding.Default);
                    _ProfileFilePath = path;

                    _ProfileStreamWriter.Write("Time");
                    (device as IProfile).GetRealtimeProfileNames().ForEach(name => _ProfileStreamWriter.Write("," + name));
                    _ProfileStreamWriter.WriteLine();

                    return true;
                }
                Thread.Sleep(100);
            }

            return false;
        }

        /// <summary>
        /// Reuses today's file for this device when one exists, appending to the one written most
        /// recently; otherwise it creates a new file. Its only caller holds lock(this).
        /// </summary>
        private bool _OpenProfileFile(IDevice device)
        {
            // No folder set, or it no longer exists: nothing opens, and the row is dropped.
            if (!Directory.Exists(SaveProfileFilePath))
            {
                return false;
            }

            var paths = Directory.GetFiles(SaveProfileFilePath, "*.csv");
            var deviceAddr = "Device" + device.Address;
            // Matches names made by _CreateProfileFile for this address with today's date and an
            // HHmmss part. For address 3 it matches "Device3,…" but not "Device30,…", because a
            // comma must follow the address.
            string reg = string.Format(@"^Device{0},[\s\S]*,{1}-[0-2][\d][0-5][\d][0-5][\d]-[\d]*,[\s\S]*.csv", device.Address, DateTime.Now.ToString("yyyyMMdd"));

            // The starting value filters out files last written before local midnight and also
            // seeds the search for the newest match.
            DateTime minLastWriteTime = DateTime.Now;
            // 将开始日期的时分秒均设置为0
            minLastWriteTime = new DateTime(minLastWriteTime.Year, minLastWriteTime.Month, minLastWriteTime.Day, 0, 0, 0);
            string reusedPath = null;
            foreach (var path in paths)
            {
                var filename = Path.GetFileName(path);
                if (Regex.IsMatch(filename, reg))
                {
                    var info = new FileInfo(path);
                    if (DateTime.Compare(info.LastWriteTime, minLastWriteTime) > 0)
                    {
                        minLastWriteTime = info.LastWriteTime;
                        reusedPath = path;
                    }
                }
            }

            // 找不到
            if (string.IsNullOrEmpty(reusedPath))
            {
                return _CreateProfileFile(device);
            }

            // Create stream writer
            _ProfileStreamWriter = new StreamWriter(reusedPath, true, Encoding.Default);
            _ProfileFilePath = reusedPath;
            return true;
        }

        /// <summary>
        /// Counts loop passes since the last flush, including passes where reading is off.
        /// </summary>
        private int _FlushTick;

        /// <summary>
        /// Called once per pass before any gate. Every tenth call flushes the writer; if the file
        /// has grown past 5 MB (5,242,880 bytes), it closes it and starts a new file with a fresh
        /// header. The counter resets even when no writer is open.
        /// </summary>
        private void _FlushFile(IDevice device)
        {
            // flush every 10s
            if (++_FlushTick < 10)
            {
                return;
            }

            _FlushTick = 0;

            lock (this)
            {
                if (_ProfileStreamWriter == null)
                {
                    return;
                }

                _ProfileStreamWriter.Flush();
                // Flushing first makes the length on disk include the buffered rows.
                var fileInfo = new FileInfo(_ProfileFilePath);
                if (fileInfo.Length > 5 * 1024 * 1024)
                {
                    _ProfileStreamWriter.Close();
                    _ProfileStreamWriter = null;
                    _CreateProfileFile(device);
                }
            }
        }

        #endregion

        /// <summary>
        /// Loops forever, about one second per pass. A pass plots and saves only when reading is
        /// on, a device with an address value is selected and its session is not closed (a null
        /// session passes). The new thread has no synchronization context, so after an await that
        /// does not finish at once the loop continues on thread-pool threads. Chart changes
        /// therefore go through the dispatcher.
        /// </summary>
        private async void _ReadTask()
        {
            while (true)
            {
                Thread.Sleep(1000);
                var device = DevicesVm.Model.Selected;

                _FlushFile(device);

                if (!IsAutoReadProfile || device == null || device.Session?.IsOpen == false || device.Address.Value == null)
                {
                    continue;
                }

                var nodeDict = await (device as IProfile).ReadRealtimeProfileNodesAsync();
                // An empty read skips plotting and saving for this pass.
                if (nodeDict.Count == 0)
                {
                    continue;
                }

                // Series must change on the UI thread. BeginInvoke does not wait, so the CSV row
                // below may be written before the points appear. Before the chart is loaded,
                // nothing is plotted.
                _Chart?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    int seriesCount = 0;
                    foreach (var node in nodeDict)
                    {
                        // Node keys index series; the first key with no matching series ends the
                        // loop, so later keys are not plotted.
                        if (node.Key >= _Chart.Series.Count)
                        {
                            break;
                        }

                        var series = _Chart.Series[node.Key];
                        // Dropping the oldest point once a series holds more than AsixXMax points
                        // keeps at most AsixXMax + 1, matching the window width.
                        if (series.Values.Count > AsixXMax)
                        {
                            series.Values.RemoveAt(0);
                        }

                        series.Values.Add(new MeasureModel() { Time = _Tick, Value = node.Value });
                        ++seriesCount;
                    }

                    // The window starts scrolling once the tick passes AsixXMax. With 200, the
                    // point at tick 201 moves X from 0..200 to 1..201, and each later plotted poll
                    // shifts it by one more. If no series took a point, the shift is skipped but
                    // the tick still advances.
                    if (_Tick++ > AsixXMax)
                    {
                        if (seriesCount > 0)
                        {
                            ++_Chart.AxisX[0].MinValue;
                            ++_Chart.AxisX[0].MaxValue;
                        }
                    }
                }));

                if (!IsAutoSaveProfile)
                {
                    continue;
                }
                var stringBuilder = new StringBuilder();
                // Each row holds the local time of day, then one value per node in the
                // dictionary's order, e.g. "hh:mm:ss,231,198".
                stringBuilder.AppendFormat(DateTime.Now.ToString("HH:mm:ss") ?? "");
                foreach (var node in nodeDict)
                {
                    stringBuilder.Append($",{node.Value}");
                }

                lock (this)
                {
                    // With no open writer, the row reopens a file first; if that fails, the row is
                    // dropped. Leaving the lock body by continue still releases the lock.
                    if (_ProfileStreamWriter == null && !_OpenProfileFile(device))
                    {
                        continue;
                    }

                    _ProfileStreamWriter.WriteLine(stringBuilder.ToString());
                }
            }
        }
        #endregion

        #region Public Constructors

        public ChartViewModel(DevicesViewModel devicesViewModel)
        {
            DevicesVm = devicesViewModel;
            // Creates a Profiles folder under the application base directory if needed and makes
            // it the default save folder.
            SaveProfileFilePath = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles")).FullName;

            App.Services.GetInstance<LanguageManager>().Changed += ChartViewModel_Changed;
            // A new selection resets the chart and closes the writer. Series are rebuilt only when
            // that device's refresh reaches Done (handler below).
            Messenger.Default.Register<PropertyChangedMessage<IDevice>>(this, MessengerToken.SelectDevice, msg =>
            {
                _Update(msg.NewValue);
            });

            Messenger.Default.Register<IDevice>(this, MessengerToken.SelectedDeviceTempUnitChanged, msg =>
            {
                _UpdateTempUnit(msg);
            });

            // Runs only for the selected device; other devices' refreshes leave the chart alone.
            Device.Refreshing += (s, e) =>
            {
                if (e.State == RefreshState.Done && s == DevicesVm.Model.Selected)
                {
                    _ProcRefreshDeviceMessage(s as IDevice);
                }
            };

            // A background thread does not keep the process alive at exit.
            var thread = new Thread(_ReadTask)
            { IsBackground = true };
            thread.Start();
        }
        #endregion
    }
}
