/*
 * Drives the menu's session toggle, device search and refresh controls. A search starts when
 * IsFinding becomes true: StartFindDeviceAsync clears the device list and runs FindDeviceAysnc on
 * the open default session, or on one session per serial port when none is open, and each probes
 * every address from StartAddress to EndAddress with the shared requesters, adding matches to the
 * devices view model. The probe tasks share the address counter, the running-task count and the
 * token source that progress and cancellation use, and each probed address updates the text of the
 * tip popup. StartAddress, EndAddress and DeviceCount keep each other consistent, while session,
 * language and device-refresh events keep the bound properties current.
 */
using Beldebex.Communication.Sessions;
using Beldebex.Language;
using Beldebex.Machine;
using Extention;
using Extention.Debug;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BraroTia.ViewModel
{
    public class MenuViewModel : ViewModelBaseEx
    {
        /// <summary>
        /// Inclusive address range probed on each session, and the most devices a search may find
        /// across all sessions; the range 1 to 255 fits the byte that each address is cast to.
        /// </summary>
        private int _StartAddress = 1;
        private int _EndAddress = 255;
        private int _DeviceCount = 255;
        private bool _IsFinding = false;
        private bool _IsOpenFindTipPopup = false;
        private bool _StaysOpenFindTipPopup = false;
        private string _FindTipPopupInfo;
        private bool _IsRefreshing;
        private bool _IsDropDownOpenPortNameComboBox;

        /// <summary>
        /// Addresses probed by all running probe tasks together, and the last percentage written to
        /// the popup; both are reset when a search starts.
        /// </summary>
        private int _FindCompletedAddrCount = 0;
        private int _FindCompletedProgress = 0;

        /// <summary>
        /// Token source of the newest search. StartFindDeviceAsync replaces it at each start and
        /// disposes and clears it when that search finishes, so it is null between searches;
        /// cancelling through IsFinding and the session clean-up in FindDeviceAysnc both compare
        /// against it.
        /// </summary>
        private CancellationTokenSource _FindCTS = new CancellationTokenSource();

        /// <summary>
        /// Number of FindDeviceAysnc calls counted in the progress total. Each call adds one as it
        /// starts, and its search subtracts all of its tasks together only after every one has
        /// ended.
        /// </summary>
        private int _RunningFindTaskCount = 0;

        #region Language

        public LanguageManager LanguageManager { get; private set; }

        #endregion

        #region Session

        /// <summary>
        /// True while a search runs or the default session is open, so the toggle reads as on
        /// during a search.
        /// </summary>
        public bool IsOpenSession
        {
            get
            {
                return this.IsFinding || (SessionManager.Default != null && SessionManager.Default.IsOpen);
            }
            set
            {
                // The assigned value is ignored: every set switches sessions, and if that leaves
                // the list empty the default session is added back so the list is not left empty.
                SessionManager.SwitchSessions();
                RaisePropertyChanged(() => this.IsOpenSession);
                if (SessionManager.SessionList.Count == 0)
                {
                    SessionManager.AddSession(SessionManager.Default, true);
                }
            }
        }

        #endregion

        #region Find Parameters

        public int StartAddress
        {
                     get => _StartAddress; set
            {
                // A start past the end widens the end to 255 first, so the range cannot invert.
                // The device limit is then only lowered to fit, never raised; for example, start
                // 1, end 255, count 255 and a new start of 10 gives a limit of 255 - 10 + 1 = 246.
                if (this.EndAddress < value)
                {
                    this.EndAddress = 255;
                }
                int maxCount = this.EndAddress - value + 1;
                if (this.DeviceCount > maxCount)
                {
                    this.DeviceCount = maxCount;
                }
                // The field is written last; the DeviceCount setter reads the fields, and the
                // limit passed to it above already fits the new range.
                _StartAddress = value;
                RaisePropertyChanged(() => this.StartAddress);
            }
        }

        public int EndAddress
        {
            get { return _EndAddress; }
            set
            {
                // Mirrors StartAddress: an end below the start resets the start to 1, then the
                // limit is lowered to fit; with start 1 and a new end of 16, a count of 255
                // becomes 16.
                if (this.StartAddress > value)
                {
                    this.StartAddress = 1;
                }
                int maxCount = value - this.StartAddress + 1;
                if (this.DeviceCount > maxCount)
                {
                    this.DeviceCount = maxCount;
                }
                _EndAddress = value;
                RaisePropertyChanged(() => this.EndAddress);
            }
        }

        public int DeviceCount
        {
            get
            {
                return _DeviceCount;
            }
            set
            {
                // Clamps to the size of the stored range, so addresses 10 to 20 allow at most 11.
                // Smaller values are kept as given; zero makes every probe task stop before it
                // probes any address.
                int maxCount = _EndAddress - _StartAddress + 1;
                if (value > maxCount)
                {
                    value = maxCount;
                }
                _DeviceCount = value;
                RaisePropertyChanged(() => this.DeviceCount);
            }
        }

        #endregion

        #region Finding Device

        public bool IsFinding
        {
            get { return _IsFinding; }
            set
            {
                if (_IsFinding == value)
                {
                    return;
                }
                // StartFindDeviceAsync is not awaited; it runs synchronously up to the one-second
                // wait in each FindDeviceAysnc, so sessions and the running-task count are set up
                // before the popup opens.
                if (value)
                {
                    _IsFinding = value;
                    StartFindDeviceAsync();
                }
                // 取消查找
                else if (_FindCTS != null)
                {
                    // Stopping only requests cancellation; the probe tasks notice it at their next
                    // check, and StartFindDeviceAsync disposes the token source once all of them
                    // have returned.
                    _IsFinding = value;
                    _FindCTS.Cancel();
                }
                // StaysOpenFindTipPopup picks the popup text, so it reads searching on start and
                // the final device count on stop.
                this.StaysOpenFindTipPopup = value;
                RaisePropertyChanged("IsFinding");
            }
        }

        public bool IsOpenFindTipPopup
        {
            get
            {
                return _IsOpenFindTipPopup;
            }
            set
            {
                _IsOpenFindTipPopup = value;
                RaisePropertyChanged(() => this.IsOpenFindTipPopup);
            }
        }

        public bool StaysOpenFindTipPopup
        {
            get
            {
                return _StaysOpenFindTipPopup;
            }
            set
            {
                // Open shows the searching label; closed shows the FinishDevicesFound string
                // formatted with the number of devices found.
                if (value)
                {
                    this.FindTipPopupInfo = LanguageManager.GetStringValue("SearchingDevices");
                }
                else
                {
                    this.FindTipPopupInfo = string.Format(
                        LanguageManager.GetStringValue("FinishDevicesFound"), _DevicesVm.Model.Count);
                }
                this.IsOpenFindTipPopup = value;
                _StaysOpenFindTipPopup = value;
                RaisePropertyChanged(() => this.StaysOpenFindTipPopup);
            }
        }

        public string FindTipPopupInfo
        {
            get
            {
                return _FindTipPopupInfo;
            }
            set
            {
                _FindTipPopupInfo = value;
                RaisePropertyChanged(() => FindTipPopupInfo);
            }
        }

        public bool IsRefreshing
        {
            get { return _IsRefreshing; }
            set
            {
                if (_IsRefreshing == value)
                {
                    return;
                }
                _IsRefreshing = value;
                // Only a change to true starts a refresh, of the device selected at that moment;
                // the callback reports whether the selection has since moved to another device.
                // With no selection nothing is started.
                if (value)
                {
                    var device = this._DevicesVm.Model.Selected;
                    device?.RefreshAsync(s => device != this._DevicesVm.Model.Selected);
                }
                RaisePropertyChanged("IsRefreshing");
            }
        }

        #endregion

        public bool IsDropDownOpenPortNameComboBox
        {
            get { return _IsDropDownOpenPortNameComboBox; }
            set
            {
                _IsDropDownOpenPortNameComboBox = value;
                RaisePropertyChanged(() => this.IsDropDownOpenPortNameComboBox);
            }
        }

        private DevicesViewModel _DevicesVm;

        private ILog _Log;

        public SessionManager SessionManager { get; private set; }

        public MenuViewModel(SessionManager sessionManager, DevicesViewModel devicesViewModel, ILog logx)
        {
            // The language manager comes from the application's service container rather than the
            // constructor; its Changed event re-renders the progress text.
            LanguageManager = App.Services.GetInstance<LanguageManager>();
            LanguageManager.Changed += LanguageManager_Changed;

            _DevicesVm = devicesViewModel;
            this.SessionManager = sessionManager;
            this.SessionManager.SessionChanged += OnSessionManagerSessionChanged;
            this.SessionManager.SessionExceptionCatched += OnSessionManagerSessionExceptionCatched;
            _Log = logx;

            // Refreshing is subscribed on the Device type, so the start and end of any device's
            // refresh update IsRefreshing.
            Device.Refreshing += OnDeviceRefreshing;
        }
        private void LanguageManager_Changed(object sender, LanguageChangedEventHandler e)
        {
            // Rebuilds the popup text in the new language even if the percentage has not changed.
            // Outside a search the popup keeps its final text.
            if (this.IsFinding)
            {
                this.UpdateProgressValue(true);
            }
        }

        private void OnDeviceRefreshing(object sender, DeviceRefreshingEventArgs e)
        {
            // Writes the field instead of the setter, so a refresh reported by a device does not
            // start another one. States other than Start and Done leave the flag unchanged but
            // still notify.
            if (e.State == RefreshState.Start)
            {
                _IsRefreshing = true;
            }
            else if (e.State == RefreshState.Done)
            {
                _IsRefreshing = false;
            }
            RaisePropertyChanged("IsRefreshing");
        }

        private void OnSessionManagerSessionChanged(object sender, SessionEventArgs e)
        {
            // Only the default session decides IsOpenSession, so changes to other sessions raise
            // nothing.
            if (e.Session == SessionManager.Default)
            {
                RaisePropertyChanged(() => this.IsOpenSession);
            }
        }

        private void OnSessionManagerSessionExceptionCatched(object sender, SessionExceptionEventArgs e)
        {
            // Errors of the default session reach the user only outside a search; during a search
            // they are not shown.
            if (!this.IsFinding && e.Session == SessionManager.Default)
            {
                MessageBox.Show(Application.Current.MainWindow,
                    e.Exception.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateProgressValue(bool isForce = false)
        {
            // Both counters are shared by every running probe task, so the total grows as more
            // ports start.
            int total = _RunningFindTaskCount * (_EndAddress - _StartAddress + 1);
            // Progress is the count of addresses probed so far over all addresses of all running
            // searches. For example, two ports over addresses 1 to 255 give a total of 510, and 51
            // addresses done gives 51 * 100 / 510 = 10%.
            // A forced refresh probes no address, so it does not count one.
            int value = total == 0 ? 0 : (isForce ? _FindCompletedAddrCount : ++_FindCompletedAddrCount) * 100 / total;
            // The popup text is rebuilt only when the whole percentage changes, unless forced.
            if (!isForce && value == _FindCompletedProgress)
            {
                return;
            }
            // The searching label, then the percentage, then, once any device is found, the
            // DevicesFound string formatted with the count.
            StringBuilder text = new StringBuilder(LanguageManager.GetStringValue("SearchingDevices"));
            text.AppendFormat($"{value}%");
            if (_DevicesVm.Model.Count > 0)
            {
                text.AppendFormat(string.Format(LanguageManager.GetStringValue("DevicesFound"), _DevicesVm.Model.Count));
            }
            _FindCompletedProgress = value;
            this.FindTipPopupInfo = text.ToString();
        }

        private async Task StartFindDeviceAsync()
        {
            // 新增要搜索的会话
            List<Task> findDeviceAsks = new List<Task>();
            // 清空搜索结果集
            _DevicesVm.Model.Devices.Clear();
            // 重置查找进度标记
            _FindCompletedAddrCount = 0;
            _FindCompletedProgress = 0;
            // 新建任务取消着陆器
            var findCTS = _FindCTS = new CancellationTokenSource();
            // 如果当前正在连接某端口，加入查找任务
            if (SessionManager.Default.IsOpen)
            {
                // With the default session open, only that session is searched and the serial
                // ports are left untouched.
                findDeviceAsks.Add(FindDeviceAysnc(SessionManager.Default, _FindCTS.Token));
            }
            else
            {
                // 移除通讯会话
                while (SessionManager.SessionList.Count > 0)
                {
                    // Sessions are taken from the end so the indexes of the remaining ones stay
                    // valid while the list shrinks.
                    var session = SessionManager.SessionList[SessionManager.SessionList.Count - 1];
                    SessionManager.RemoveSession(session, false);
                }

                string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
                if (portNames.Length > 0)
                {
                    // The default UART is pointed at the first port; with no ports no task is
                    // added and the search ends at once.
                    SessionManager.DefaultUart.PortName = portNames[0];
                }
                foreach (string portName in portNames)
                {
                    UartSession uart = SessionManager.Default as UartSession;
                    // The default session is reused for the port it already names; other ports get
                    // new sessions copying its baud rate, data bits, parity and stop bits.
                    UartSession session = uart.Name == portName ? uart :
                        new UartSession(portName, uart.Port.BaudRate, uart.Port.DataBits,
                        uart.Port.Parity, uart.Port.StopBits);
                    var task = FindDeviceAysnc(session, _FindCTS.Token);
                    findDeviceAsks.Add(task);
                }
            }
            // The tasks run side by side and share one device list, so the DeviceCount limit
            // applies to all ports together.
            await TaskEx.WhenAll(findDeviceAsks);
            // The ports stay in the progress total until the whole search ends.
            _RunningFindTaskCount -= findDeviceAsks.Count;
            // A search started after this one was cancelled owns the token source now, and ends
            // itself.
            if (findCTS != _FindCTS)
            {
                findCTS.Dispose();
                return;
            }
            // 将当前会话设置为默认会话
            if (_DevicesVm.Model.Count > 0)
            {
                // The first device found becomes the default session's owner, so its session is
                // the one the menu toggles.
                SessionManager.Default = _DevicesVm.Model.Devices[0].Session;
            }
            // Clearing IsFinding here cancels the spent token source and shows the final count
            // before the source is disposed.
            this.IsFinding = false;
            _FindCTS?.Dispose();
            _FindCTS = null;
        }

        private async Task FindDeviceAysnc(ISession session, CancellationToken cancellationToken)
        {
            var requeters = App.Locator.Requesters;
            int foundCount = 0;
            try
            {
                // Each call adds itself to the progress total here; the one-second wait is
                // cancellable, and a cancel during it lands in the catch below.
                _RunningFindTaskCount++;
                SessionManager.AddSession(session, true);
                await TaskEx.Delay(1000, cancellationToken);
                for (int i = StartAddress; i <= _EndAddress; i++)
                {
                    IDevice device = null;
                    System.Nullable<int> version;
                    for (int n = 0; n < requeters.Length; n++)
                    {
                        var requeter = requeters[n];
                        // Checked before every request, so a cancel, a closed session or reaching
                        // DeviceCount across all sessions ends this port at once, without counting
                        // the addresses left.
                        if (cancellationToken.IsCancellationRequested || !session.IsOpen
                           || _DevicesVm.Model.Count >= this.DeviceCount)
                        {
                            return;
                        }
                        _Log.Write($"{session.Name} curuent V{requeter.Version}");
                        version = await requeter.TryReadVesionAsync(session, (byte)i);
                        if (version.HasValue)
                        {
                            _Log.Write($"{session.Name} read V{requeter.Version}");
                            // A version reply picks the requester whose Version string equals it,
                            // so a reply of 2 selects the requester with Version "2"; setting n
                            // past the end makes its FindAsync the last try for this address. If
                            // no requester has that version the address is skipped.
                            requeter = requeters.Where(r => r.Version == version.ToString()).FirstOrDefault();
                            if (requeter != null)
                            {
                                _Log.Write($"{session.Name} deivce[{i}] V{requeter.Version}");
                                n = requeters.Length;
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Without a version reply the current requester searches; a null response
                        // moves on to the next requester.
                        byte[] response = await requeter.FindAsync(session, (byte)i);
                        if (response != null)
                        {
                            device = new Device(session, requeter, (byte)i);
                            device.Model.Value = Beldebex.Machine.Settings.StringSetting.BytesToString(response);
                            _DevicesVm.Add(device);
                            foundCount++;
                            break;
                        }
                    }
                    // Counted once per address, whether or not a device answered.
                    UpdateProgressValue();
                }
            }
            catch (Exception ex)
            {
                // Errors, the cancelled wait included, are only logged, so one failing port does
                // not fault the combined wait for the others.
                _Log.WriteAsync(ex.Message);
            }
            finally
            {
                // A session is kept only if it found a device; otherwise it is removed without
                // being made the default. A search that a newer one replaced leaves the sessions
                // to it.
                if (foundCount == 0 && cancellationToken == _FindCTS?.Token)
                {
                    this.SessionManager.RemoveSession(session, false);
                }
            }
        }
    }
}
