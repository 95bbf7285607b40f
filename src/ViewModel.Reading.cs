/*
 * Polls each device's main data every three seconds, queues each successful reading and lets a
 * background loop save it through the Access data service. When publishing is enabled, that loop
 * also sends the reading as JSON over MQTT. Turning IsReading on runs StartReadAsync, which
 * initializes the data service and starts the save loop only the first time, creates a table per
 * device on every start, then polls until its cancellation token fires. Turning it off cancels
 * that token, and the read loop then disposes it and resets the flag. Readings reach SaveDataTask
 * through a blocking queue, and each table is trimmed at most once a minute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Beldebex.Machine;
using System.Threading.Tasks;
using System.Threading;
using Extention.Debug;
using BraroTia.DataServices;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace BraroTia.ViewModel
{
    public class ReadingViewModel : Extention.ViewModelBaseEx
    {
        private bool _IsReading;
        public bool IsReading
        {
            get { return _IsReading; }
            set
            {
                // True starts a read loop at once. False only requests cancellation while a loop
                // runs, leaving the loop to clear the flag when it ends.
                if (value)
                {
                    _IsReading = value;
                    StartReadAsync();
                }
                else
                {
                    if (_CancellationTokenSource != null)
                    {
                        _CancellationTokenSource.Cancel();
                    }
                    else
                    {
                        _IsReading = value;
                    }
                }
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Hands readings from the polling loop to SaveDataTask; each item pairs a table name with
        /// one device's values.
        /// </summary>
        private BlockingCollection<Tuple<string, object[]>> _ReadData = new BlockingCollection<Tuple<string, object[]>>();
        private CancellationTokenSource _CancellationTokenSource;

        private bool _IsPublishedTopicForMqtt;
        public bool IsPublishedTopicForMqtt
        {
            get { return _IsPublishedTopicForMqtt; }
            set
            {
                _IsPublishedTopicForMqtt = value;
                this.RaisePropertyChanged();
                if(_IsPublishedTopicForMqtt)
                {
                    // Turning publishing on also asks the MQTT view model to connect; turning it
                    // off leaves the connection as it is.
                    Mqtt.IsConnected = true;
                }
            }
        }

        private AccessDataService _DataService;

        public MqttViewModel Mqtt { get; private set; }

        public DevicesViewModel DeviceMananger { get; private set; }

        private Task _SaveDataTask;
        private ILog _Log;
        public ReadingViewModel(ILog log, DevicesViewModel deviceMananger, IDataService dataService, MqttViewModel mqttViewModel)
        {
            _Log = log;
            DeviceMananger = deviceMananger;
            _DataService = (dataService as AccessDataService);
            Mqtt = mqttViewModel;
        }

        private async void SaveDataTask()
        {
            while (true)
            {
                try
                {
                    // Take blocks this worker until a reading is queued, so an idle loop waits
                    // instead of spinning.
                    var taskItem = _ReadData.Take();
                    _DataService.AppendRecord(taskItem.Item1, taskItem.Item2);

                    if (IsPublishedTopicForMqtt)
                    {
                        if (_DataService.TableInfos.TryGetValue(taskItem.Item1, out BraroTia.DataServices.TableInfo table))
                        {
                            object[] values = taskItem.Item2;
                            JObject jsonObj = new JObject();
                            for (int i = 0; i < values.Length; i++)
                            {
                                // Values map to columns by position with the first column skipped:
                                // value 0 takes the second column's name, and value 1 takes the
                                // third.
                                var item = table.Structre.ElementAt(i + 1);
                                string key = item.Key;
                                var value = values[i];
                                // Only int, ushort, DateTime and string values reach the JSON;
                                // values of other types are left out.
                                if (value is int || value is ushort)
                                {
                                    jsonObj.Add(new JProperty(key, value));
                                }
                                else if(value is DateTime)
                                {
                                    jsonObj.Add(new JProperty(key, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss")));
                                }
                                else if(value is string)
                                {
                                    jsonObj.Add(new JProperty(key, value));
                                }
                            }
                            await Mqtt.PublishAsync(jsonObj.ToString());
                        }
                    }
                }
                catch (Exception err)
                {
                    // Failures are logged and the loop pauses 300 ms, so one bad save or publish
                    // does not stop the worker.
                    await _Log.WriteAsync(err.Message);
                    await TaskEx.Delay(300);
                }
            }
        }

        private readonly Dictionary<string, uint> _LimitRecordCountTicks = new Dictionary<string, uint>();
        /// <summary>
        /// 循环读取各设备的主要数据并加入保存队列，同时定期限制表的记录条数。
        /// </summary>
        private async void StartReadAsync()
        {
            var devices = DeviceMananger.Model.Devices;
            if (devices.Count == 0)
            {
                // With no devices nothing starts, and IsReading is reset so the view's switch
                // returns to off.
                MessageBox.Show("没有设备。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                IsReading = false;
                return;
            }
            _CancellationTokenSource = new CancellationTokenSource();
            var token = _CancellationTokenSource.Token;
            List<string> tableNames = new List<string>();
            if (_SaveDataTask == null)
            {
                await _DataService.InitializeAsync();
                _SaveDataTask = TaskEx.Run(SaveDataTask);
            }
            await TaskEx.Run(() =>
            {
                for (int i = 0; i < devices.Count && !token.IsCancellationRequested; i++)
                {
                    var dev = devices[i];
                    var dic = dev.GetMainSettingStructre();
                    // Table names are the device model text with hyphens turned into underscores;
                    // for example, A-1 becomes A_1.
                    var tableName = dev.Model.ToString().Replace('-', '_');
                    tableNames.Add(tableName);
                    _DataService.CreateDeviceDataTable(tableName, dic);
                }
            });
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // tableNames[i] matches devices[i] because both were filled in the same order.
                    for (int i = 0; i < devices.Count; i++)
                    {
                        try
                        {
                            var item = await devices[i].ReadMainSettingAsync();
                            if (item.Item1)
                            {
                                _ReadData.Add(new Tuple<string, object[]>(tableNames[i], item.Item2));
                                // Unsigned subtraction keeps the elapsed time right across
                                // TickCount wrap. Each table has its own timer, so every table is
                                // trimmed once a minute.
                                _LimitRecordCountTicks.TryGetValue(tableNames[i], out uint tick);
                                // Example: a new table has tick 0, so at TickCount 90000 the
                                // difference is 90000, which is at least 60000, and the table is
                                // trimmed on its first reading.
                                if (unchecked((uint)(Environment.TickCount - (int)tick)) >= 1000 * 60 * 1)
                                {
                                    _DataService.LimitRecordCount(tableNames[i]);
                                    _LimitRecordCountTicks[tableNames[i]] = (uint)Environment.TickCount;
                                }
                            }
                        }
                        catch (OperationCanceledException) { break; }
                        catch (Exception err)
                        {
                            await _Log.WriteAsync(err.Message);
                        }
                    }
                    // The wait observes the token, so a stop during the pause ends the loop
                    // through the outer catch.
                    await TaskEx.Delay(1000 * 3, token);
                }
                catch (OperationCanceledException) { break; }
            }
            // Clearing the token source lets the IsReading = false below set the flag directly
            // instead of cancelling again.
            _CancellationTokenSource.Cancel();
            _CancellationTokenSource.Dispose();
            _CancellationTokenSource = null;
            IsReading = false;
        }
    }
}
