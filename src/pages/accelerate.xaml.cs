/*
 * Main acceleration page that connects and disconnects a VPN through the shared ConnState
 * singleton and mirrors its state in the UI. A click starts one of two BackgroundWorkers. Their
 * DoWork runs ConnState's blocking steps off the UI thread and reports progress once so
 * UpdateUiByState can show the busy view; on completion the UI is refreshed again and any flagged
 * error is shown. Three DispatcherTimers drive the spinner, the connection duration label and the
 * VIP time-left label. On each Loaded event the page refreshes the cached locations if they are
 * stale, checks for a newer version and downloads the route table when the server's copy is newer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using WpfApp.http;
using WpfApp.model;
using WpfApp.utils;
using System.Linq;

namespace WpfApp.pages
{
    /// <summary>
    /// accelerate.xaml 的交互逻辑
    /// </summary>
    public partial class Accelerate : Page
    {
        /// <summary>
        /// Each worker is started only when it is not already busy, so a repeated click while one
        /// runs does nothing.
        /// </summary>
        private readonly BackgroundWorker connectWorker;
        private readonly BackgroundWorker disconnectWorker;
        /// <summary>
        /// All three timers are created in afterInit, not here; UpdateUiByState starts and stops
        /// loadingTimer and durationTimer, so it must not run before afterInit.
        /// </summary>
        private DispatcherTimer durationTimer;
        private DispatcherTimer vipTimeLeftTimer;
        private DispatcherTimer loadingTimer;

        /// <summary>
        /// Shared connection state: the workers write it on background threads and UpdateUiByState
        /// reads it on the UI thread.
        /// </summary>
        private ConnState connState = ConnState.get();

        public Accelerate()
        {
            Trace.WriteLine("Construct MainWindow");
            InitializeComponent();
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;

            connectWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            connectWorker.DoWork += new DoWorkEventHandler(ConnectWorker_DoWork);
            connectWorker.ProgressChanged += new ProgressChangedEventHandler(ConnectWorker_ProgressChanged);
            connectWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ConnectWorker_RunWorkerCompleted);

            disconnectWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            disconnectWorker.DoWork += new DoWorkEventHandler(DisconnectWorker_DoWork);
            disconnectWorker.ProgressChanged += new ProgressChangedEventHandler(DisconnectWorker_ProgressChanged);
            disconnectWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DisconnectWorker_RunWorkerCompleted);

            // Assigning the callback replaces any earlier one on the singleton. onVpnDisconnected
            // posts its UI work through the Dispatcher, so the callback may be invoked from any
            // thread.
            connState.onVpnDisconnected = onVpnDisconnected;

            // InitUI fills the labels from cached data. afterInit must follow it so the timers
            // exist before the first UpdateUiByState.
            InitUI();
            afterInit();
        }
        /// <summary>
        /// Runs on every Loaded event. Because this method is async void, callers cannot await it.
        /// </summary>
        private async void tryRefreshData()
        {
            // Seconds since the Unix epoch minus the cache's createTime. For example, now 1000 and
            // createTime 994 give 6, which is over 5, so the locations are fetched again; a
            // fresher cache is reused.
            if ((long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds - ConfigUtil.locationWrapper.createTime > 5)
            {
                await RefreshLocationData();
            }
            // The version check is awaited before the route table load starts. loadRouteTable is
            // async void, so it is not awaited.
            await checkVersion();
            loadRouteTable();
        }
        private void onVpnDisconnected()
        {
            // The update is queued on the UI thread at Background priority, behind input and
            // rendering work.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                UpdateUiByState();
            }));
        }
        [Obsolete]
        private void UserRecover_MouseDown(object sender, MouseButtonEventArgs e)
        {
            VipRecover f = new VipRecover();
            f.ShowDialog();
            InitUI();
        }



        /// <summary>
        /// Returns the location whose id equals the saved one. If none matches, it falls back to
        /// the first entry and persists that as the new selection, so the list must hold at least
        /// one location.
        /// </summary>
        private Location restoreLocationSelected(System.Collections.Generic.List<Location> locations, string locationFromConfig)
        {
            foreach (Location it in locations)
            {
                if (it.location.Equals(locationFromConfig))
                {
                    return it;
                }
            }
            ConfigUtil.setLoctionSelected(locations[0].location);
            return locations[0];
        }
        private void InitUI()
        {
            LocationWrapper wrapper = ConfigUtil.locationWrapper;
            User user = wrapper.user;
            VipEndTimeLabel.Content = user.pcVipEndTimeStr;
            updateVipTimeLeft();
            Location locationSelected = restoreLocationSelected(wrapper.locations, ConfigUtil.getLoctionSelected());
            // One flag image feeds both flag controls.
            var flag = FlagUtil.getFlag(locationSelected.country);
            guoqi.Source = flag;
            guoqi1.Source = flag;
            guojia.Content = locationSelected.name; 
            notice.Content = wrapper.notice;
            homepage.Content = wrapper.homePage;
        }


        private void updateVipTimeLeft()
        {
            User user = ConfigUtil.locationWrapper.user;
            // Time left is the server's pcVipTimeLeft minus the seconds elapsed since the user
            // record's createTime, clamped at zero so an expired plan shows all zeros.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            long create = user.createTime;
            long timeLeft = ConfigUtil.locationWrapper.user.pcVipTimeLeft - (now - create);
            if (timeLeft < 0)
            {
                timeLeft = 0;
            }
            // Example: pcVipTimeLeft 100000, created 4000 s ago, gives 96000 s. That is 1 day with
            // 9600 s left over, which makes 2 hours and 40 minutes.
            int days = (int)(timeLeft / 24 / 3600);
            int hours = (int)((timeLeft % (24 * 3600)) / 3600);
            int minutes = (int)((timeLeft % 3600) / 60);
            VipRemainTimeLabel.Content = days.ToString() + "天" + hours.ToString() + "小时" + minutes.ToString() + "分钟";
        }


        private async System.Threading.Tasks.Task<bool> RefreshLocationData()
        {
            // Fetches the location list with the stored credentials. On success the result
            // replaces the cache; on failure the old cache stays and false is returned.
            var res = new ApiResult<LocationWrapper>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/locations.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).url()));

            if (res.isSuccess())
            {
                ConfigUtil.SaveLocationCache(res.data);
                return true;
            }
            else
            {
                return false;
            }
        }
        private async System.Threading.Tasks.Task<bool> checkVersion()
        {
            // The prompt runs as a thread-pool task. If the user agrees and OpenWebLink accepts
            // the link, the process exits with code 0; otherwise the app keeps running and the
            // task still yields true.
            var task = new System.Threading.Tasks.Task<bool>(() =>
            {
                WpfApp.model.Version nextVersion = ConfigUtil.locationWrapper.version;
                // Only a strictly greater version number prompts. A null version means there is no
                // update info.
                if (nextVersion != null && nextVersion.version > ConfigUtil.VersionNum)
                {
                    if (System.Windows.MessageBox.Show("检查到新版本是否现在去下载！\n" + nextVersion.desc + "！\n将为您退出应用程序安装新版本。", "提示", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                    {
                        if (OpenWebLink(nextVersion.url))
                        {
                            System.Environment.Exit(0);
                        }
                    }
                }
                return true;
            });
            task.Start();

            return await task;
        }
        public async void loadRouteTable()
        {
            try
            {
                // Downloads only when the server's timestamp is newer than the one saved with the
                // last download; equal timestamps skip the request.
                var serverLastSavedTimestamp = ConfigUtil.locationWrapper.routeTableLastUpdate;
                var clientLastSavedTimestamp = ConfigUtil.getRouteTableSaveTime();
                if (serverLastSavedTimestamp <= clientLastSavedTimestamp)
                {
                    return;
                }
                var res = new ApiResult<RouteTable>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/routeTable.json")
                        .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).url()));
                if (res.isSuccess())
                {
                    // Overwrites routeData.txt in the working directory. The save time is recorded
                    // only after the write, so if the write throws, the old timestamp stays and
                    // the download is tried again on the next load.
                    System.IO.StreamWriter writer = new System.IO.StreamWriter("./routeData.txt", false);
                    writer.Write(res.data.content);
                    writer.Close();
                    writer.Dispose();
                    ConfigUtil.setRouteTableSaveTime(res.data.updateTime);
                }
            }
            catch (Exception e)
            {
                // Any failure, whether network or file, is only printed, and the page keeps
                // working.
                Console.WriteLine(e.StackTrace);
            }
        }


        private static bool OpenWebLink(string url)
        {
            // Only absolute http or https URLs are launched. Anything else returns false without
            // starting a process.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(uri.AbsoluteUri);
                return true;
            }
            return false;
        }

        private void HomePage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The homepage label's text also serves as the link target.
                OpenWebLink(homepage.Content.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }


        private void RenewLogBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.NavigationService.Navigate(new Uri("pages/VipRenewLog.xaml", UriKind.Relative));
            }
            catch (Exception ex)
            {
                Console.WriteLine("异常::" + ex.Message);
            }
        }


        private void FaqBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(HttpUtil.FaqUrl);
        }

        private void NoticeBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(HttpUtil.Gonggao);
        }

        [Obsolete]
        private void LocationSelectBtn_MouseDown(object sender, MouseButtonEventArgs ev)
        {
            LogUtil.Log("LocationSelectBtn_MouseDown");
            LocationSelectionDialog win = new LocationSelectionDialog();
            win.ShowDialog();

            bool toDisconnect = win.toDisconnect;
            LogUtil.Log("toDisconnect=" + toDisconnect.ToString());
            // A disconnect starts only when the dialog asks for one; the labels are refreshed
            // either way.
            if (toDisconnect)
            {
                BeginDisConnect();
            }
            InitUI();
        }

        private void SmartRoute_MouseDown(object sender, MouseButtonEventArgs e)
        {
            new SmartRouteDialog().ShowDialog();
        }

        private void Connect_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LogUtil.Log("Connect_MouseDown, connState=" + connState.state.ToString());
            // Error is treated like idle so a failed attempt can be retried. Clicks during
            // connecting or disconnecting match neither branch and are ignored, and the control is
            // also disabled in those states.
            if (connState.state == ConnState.STATE_IDLE || connState.state == ConnState.STATE_ERROR)
            {
                BeginConnect();
            }
            else if (connState.state == ConnState.STATE_CONNECTED)
            {
                BeginDisConnect();
            }
        }

        private void BeginConnect()
        {
            // An expired membership stops the attempt before any VPN work.
            if (ConfigUtil.locationWrapper.user.isVipExpired())
            {
                MessageBox.Show("会员时间已到期，请先购买套餐");
                return;
            }
            if (!connectWorker.IsBusy)
            {
                // The log is cleared only when a new attempt actually starts.
                LogUtil.Clear();
                LogUtil.Log("开始连接...");
                connectWorker.RunWorkerAsync();
            }
        }
        private void ConnectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // State is set on the worker thread. ReportProgress then raises ProgressChanged on the
            // UI thread, which shows the connecting view.
            connState.state = ConnState.STATE_CONNECTING;
            connState.errorShow = false;
            connectWorker.ReportProgress(0, "");
            AcquireWrapper wrapper = null;
            try
            {
                LogUtil.Log("先断开之前的连接(如果有)");
                // Any earlier connection and VPN entry are removed first, so the new entry is
                // created from scratch.
                ConnState.DisconnectVPN();

                LogUtil.Log("先删除之前的VPN配置(如果有)");
                ConnState.DeleteVPN();

                LogUtil.Log("开始获取服务器列表并ping...");
                wrapper = ConnState.GetServerIpAndPing();
                // Gateways are sorted by ascending ping time and the first is used. For example,
                // pings of 80, 35 and 120 pick the 35 ms gateway.
                var gatewaysOrdered = wrapper.gateways.OrderBy(it => it.pingTime).ToList();
                if (gatewaysOrdered.Count > 0)
                {
                    var toConnectGateway = gatewaysOrdered[0];
                    LogUtil.Log("得到待连接主服务器:" + toConnectGateway.location + " " + toConnectGateway.ip + " (ping time: " + toConnectGateway.pingTime.ToString() + ")");
                    // Order matters: certificate, then a VPN entry for the IP, then dialing with
                    // the user's credentials, then routes. onConnected is reached only if every
                    // step returns without throwing.
                    ConnState.ImportCertificate(toConnectGateway.cert);
                    ConnState.CreateVPN(toConnectGateway.ip);
                    ConnState.DialToVPN(wrapper.user.username, wrapper.user.token);
                    ConnState.addRoute(wrapper);
                    connState.onConnected();

                    LogUtil.Log("主服务器连接成功");
                }
                else
                {
                    LogUtil.Log("错误，返回的服务器列表为空");
                    // Throwing sends the empty-list case through the same catch as other failures.
                    throw new SkyException(ConnState.ERROR_OTHER, "连接错误,服务器列表为空");
                }
            }
            catch (Exception e1)
            {
                LogUtil.Log("主服务器连接失败");
                LogUtil.Log(e1);
                // The relay fallback needs the wrapper, so a failure inside GetServerIpAndPing
                // goes straight to onError. Any error shown to the user appears later, in
                // RunWorkerCompleted.
                if (wrapper != null && wrapper.relayGateways.Count > 0)
                {
                    LogUtil.Log("开始连接备用服务器");
                    ConnectRelayVpn(wrapper);
                }
                else
                {
                    LogUtil.Log("完成");
                    connState.onError(e1, true);
                }
            }
        }

        private void ConnectRelayVpn(AcquireWrapper wrapper)
        {
            try
            {
                // The entry left by the failed main attempt is deleted before the relay entry is
                // built. The steps then follow the main path using the relay gateway with the
                // lowest ping.
                ConnState.DeleteVPN();

                var gatewaysOrdered = wrapper.relayGateways.OrderBy(it => it.pingTime).ToList();
                var toConnectRelayGateway = gatewaysOrdered[0];
                LogUtil.Log("得到待连接备用服务器:" + toConnectRelayGateway.location + " " + toConnectRelayGateway.ip + " (ping time: " + toConnectRelayGateway.pingTime.ToString() + ")");
                ConnState.ImportCertificate(toConnectRelayGateway.cert);
                ConnState.CreateVPN(toConnectRelayGateway.ip);
                ConnState.DialToVPN(wrapper.user.username, wrapper.user.token);
                ConnState.addRoute(wrapper);
                connState.onConnected();
                LogUtil.Log("备用服务器连接成功");
            }
            catch (Exception e)
            {
                // A relay failure is final: the state goes to error first, then the entry is
                // removed with DeleteVPNQuiet.
                connState.onError(e, true);
                LogUtil.Log("备用服务器连接失败");
                LogUtil.Log(e);
                ConnState.DeleteVPNQuiet();
                LogUtil.Log("完成");
            }
        }
        private void ConnectWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateUiByState();
        }
        private void ConnectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A message box appears only for an error flagged for display with a non-blank
            // message; the error type is appended as a code.
            if (connState.state == ConnState.STATE_ERROR && connState.errorShow)
            {
                if (StringUtil.isNotBlank(connState.errorMessage))
                {
                    MessageBox.Show(connState.errorMessage + "\n错误代码：" + connState.errorType.ToString());
                }
            }
            UpdateUiByState();
        }


        private void BeginDisConnect()
        {
            if (!disconnectWorker.IsBusy)
            {
                LogUtil.Log("开始断开...");
                disconnectWorker.RunWorkerAsync();
            }
        }
        /// <summary>
        /// A failure to hang up or delete the entry ends in the error state, so the connect
        /// control is enabled again.
        /// </summary>
        private void DisconnectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Moves to the disconnecting state and reports progress, so the spinner shows before
            // the blocking calls start.
            connState.onDisconnecting();
            disconnectWorker.ReportProgress(0, "");
            try
            {
                ConnState.DisconnectVPN();
                ConnState.DeleteVPN();
                connState.onIdle();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                connState.onError(ex, true);
            }
        }
        private void DisconnectWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateUiByState();
        }

        private void DisconnectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UpdateUiByState();
        }

        private void UpdateUiByState()
        {
            // Each state sets the control's enabled flag, the spinner, the status text and the
            // timers. Only the connected state starts the duration ticker, and the two busy states
            // disable the control so clicks cannot overlap the workers.
            if (connState.state == ConnState.STATE_IDLE)
            {
                Connect.IsEnabled = true;
                connectLoadingView.Visibility = Visibility.Hidden;
                ConnectStatus.Content = "空 闲";
                ConnectBtn.Content = "点击连接";
                StopLoading();
                StopTicker();
            }
            else if (connState.state == ConnState.STATE_CONNECTING)
            {
                Connect.IsEnabled = false;
                connectLoadingView.Visibility = Visibility.Visible;
                ConnectBtn.Content = "";
                ConnectStatus.Content = "正在连接";
                StartLoading();
                StopTicker();
            }
            else if (connState.state == ConnState.STATE_DISCONNECTING)
            {
                Connect.IsEnabled = false;
                connectLoadingView.Visibility = Visibility.Visible;
                ConnectBtn.Content = "";
                ConnectStatus.Content = "正在断开";
                StartLoading();
                StopTicker();
            }
            else if (connState.state == ConnState.STATE_CONNECTED)
            {
                Connect.IsEnabled = true;
                connectLoadingView.Visibility = Visibility.Collapsed;
                string text = "已连接";
                // When smart routing is on in the config, the connected status gets a suffix.
                if (ConfigUtil.IsSmartRouteOn())
                {
                    text += "(智能加速)";
                }
                ConnectStatus.Content = text;
                ConnectBtn.Content = "点击断开";
                StopLoading();
                StartTicker();
            }
            else if (connState.state == ConnState.STATE_ERROR)
            {
                Connect.IsEnabled = true;
                connectLoadingView.Visibility = Visibility.Collapsed;
                ConnectStatus.Content = "失 败";
                ConnectBtn.Content = "点击连接";
                StopLoading();
                StopTicker();
            }
        }


        private void StartLoading()
        {
            loadingTimer.Start();
        }
        private void StopLoading()
        {
            loadingTimer.Stop();
        }
        private void LoadingTimer_tick(object sender, EventArgs e)
        {
            // At one tick every 80 ms, 20 degrees per tick makes one full turn every 18 ticks, or
            // 1.44 s.
            imgTransform.Angle = imgTransform.Angle + 20;
        }


        private void StartTicker()
        {
            durationTimer.Start();
        }
        private void StopTicker()
        {
            // Stopping also refreshes the label once, so it shows connState.duration() as it was
            // when the ticker stopped.
            durationTimer.Stop();
            UpdateDurationText();
        }
        private void DurationTimer_tick(object sender, EventArgs e)
        {
            UpdateDurationText();
        }

        private void VipTimeLeft_tick(object sender, EventArgs e)
        {
            updateVipTimeLeft();
        }

        private void UpdateDurationText()
        {
            // Splits seconds into zero-padded h:m:s; for example, 3725 gives 01:02:05. Hours do
            // not wrap at 24.
            long duration = connState.duration();
            int hours = (int)(duration / 3600);
            int minutes = (int)((duration % 3600) / 60);
            int seconds = (int)(duration % 60);
            DurationLabel.Content = string.Format("{0}:{1}:{2}", hours.ToString("D2"), minutes.ToString("D2"), seconds.ToString("D2"));
        }


        private void afterInit()
        {
            durationTimer = new System.Windows.Threading.DispatcherTimer();
            vipTimeLeftTimer = new System.Windows.Threading.DispatcherTimer();
            loadingTimer = new System.Windows.Threading.DispatcherTimer();
            durationTimer.Tick += DurationTimer_tick;
            // While connected, the duration label updates every 120 ms. The VIP time left updates
            // every minute, starting now. The spinner runs only between StartLoading and
            // StopLoading.
            durationTimer.Interval = TimeSpan.FromMilliseconds(120);
            vipTimeLeftTimer.Tick += VipTimeLeft_tick;
            vipTimeLeftTimer.Interval = TimeSpan.FromMilliseconds(1 * 60 * 1000);
            vipTimeLeftTimer.Start();
            loadingTimer.Tick += LoadingTimer_tick;
            loadingTimer.Interval = TimeSpan.FromMilliseconds(80);
            // An initial render makes the labels and state view correct before any timer ticks.
            UpdateDurationText();
            UpdateUiByState();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // On unload each timer loses its Tick handler and is stopped, so no UI updates run for
            // this page afterwards.
            durationTimer.Tick -= DurationTimer_tick;
            durationTimer.Stop();

            loadingTimer.Tick -= LoadingTimer_tick;
            loadingTimer.Stop();

            vipTimeLeftTimer.Tick -= VipTimeLeft_tick;
            vipTimeLeftTimer.Stop();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded returns before the network calls finish, because tryRefreshData runs without
            // being awaited.
            tryRefreshData();
        }

    }
}
