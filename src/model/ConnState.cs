/*
 * Keeps one shared record of the VPN connection's state and wraps the Windows RAS calls that set
 * the connection up and take it down. The on* methods move the record between the STATE_ values
 * and fill in the error fields and connect time. A RasConnectionWatcher, started when the instance
 * is built, updates the record whenever an entry whose name starts with VPNName connects or
 * disconnects, then calls the optional callbacks. The static helpers cover the dial flow: fetch
 * and ping gateways, import a certificate, create the IKEv2 phone-book entry, dial it, then add
 * split routes and DNS. DisconnectVPN and DeleteVPN undo the connection and the entry. Failures
 * surface as SkyException carrying an ERROR_ code or a RAS error code.
 */
using DotRas;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WpfApp.http;
using WpfApp.route;
using WpfApp.utils;

namespace WpfApp.model
{
    /// <summary>
    /// Only one instance exists, reached through get(); every on* method overwrites all the fields
    /// it touches, so the last call decides what the UI reads.
    /// </summary>
    class ConnState
    {

        public const int STATE_IDLE = 0;       // 空闲 未拨号
        public const int STATE_CONNECTING = 1; // 正在连接 
        public const int STATE_CONNECTED = 2;  // 已连接
        public const int STATE_DISCONNECTING = 3;  // 正在断开连接
        public const int STATE_ERROR = 4; // 连接出错

        /// <summary>
        /// Application error codes are zero or negative; onError(Exception) can also store the
        /// positive error code of a RasException wrapped by CreateVPN or DialToVPN.
        /// </summary>
        public const int ERROR_NOERROR = 0;
        public const int ERROR_UPGRADE_REQUIRED = -2;
        public const int ERROR_NETWORK_ERROR_BACKEND = -3;
        public const int ERROR_PAYMENT_ERROR = -4;
        public const int ERROR_BLOCK = -5;
        public const int ERROR_USER_EXIST = -6;
        public const int ERROR_USER_NOT_EXIST = -7;
        public const int ERROR_PASSWORD_WRONG = -8;
        public const int ERROR_BIND_DEVICE_EXCEED = -9;
        public const int ERROR_NOT_FOUND = -10;
        public const int ERROR_NOT_EXPIRED = -11;
        public const int ERROR_NETWORK = -101;
        public const int ERROR_OTHER = -999;


        /// <summary>
        /// Used as the entry name by CreateVPN, DialToVPN and DeleteVPN, as the prefix matched by
        /// IsSkyWinEntry, and as the interface name in the netsh DNS command.
        /// </summary>
        public static string VPNName = "RaptorWin";

        /// <summary>
        /// Built by the static initializer, so the first access to ConnState runs the constructor
        /// and starts the watcher.
        /// </summary>
        private static ConnState connStat = new ConnState();

        public static ConnState get()
        {
            return connStat;
        }



        /// <summary> 连接持续时间 </summary>
        public long duration()
        {
            // createTime is 0 in every state except connected, so duration reads 0 whenever there
            // is no live connection.
            if (createTime == 0)
            {
                return 0;
            }
            // Elapsed seconds are current Unix seconds minus the stored start; for example, a
            // start of 1000 read at 1090 gives 90.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - createTime;
        }

        public void onIdle()
        {
            this.state = STATE_IDLE;
            errorType = ERROR_NOERROR;
            errorMessage = "";
            createTime = 0;
        }

        public void onConnected()
        {
            this.state = STATE_CONNECTED;
            this.errorType = ERROR_NOERROR;
            this.errorMessage = "";
            // The start is stored as whole Unix seconds, truncated by the long cast, which is what
            // duration() subtracts from.
            createTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public void onError(int errorType, string msg)
        {
            this.state = STATE_ERROR;
            this.errorType = errorType;
            this.errorMessage = msg;
            this.createTime = 0;
        }

        /// <summary>
        /// errorShow comes from the show argument rather than from SkyException.Show; a
        /// SkyException keeps its own code and message, and any other exception becomes ERROR_OTHER
        /// with a generic message.
        /// </summary>
        public void onError(Exception e, bool show)
        {
            this.state = STATE_ERROR;
            errorShow = show;
            if (e is SkyException skyException)
            {
                errorType = skyException.Code;
                errorMessage = skyException.Message;
            }
            else
            {
                errorType = ERROR_OTHER;
                errorMessage = "连接错误";
            }
            this.createTime = 0;
        }

        public void onDisconnecting()
        {
            this.state = STATE_DISCONNECTING;
            this.errorType = ERROR_NOERROR;
            this.errorMessage = "";
            this.createTime = 0;
        }

        public void onConnecting()
        {
            this.state = STATE_CONNECTING;
            this.errorType = ERROR_NOERROR;
            this.errorMessage = "";
            this.createTime = 0;
        }

        /// <summary>
        /// Unix seconds at which the connection started; 0 means not connected.
        /// </summary>
        public long createTime { get; set; }
        public int state { get; set; }
        public int errorType { get; set; }
        public string errorMessage { get; set; }
        public bool errorShow { get; set; }
        /// <summary>
        /// Invoked from the watcher handlers after the state has been updated; both may be null.
        /// </summary>
        public WhenVpnConnected onVpnConnected { get; set; }
        public WhenVpnDisconnected onVpnDisconnected { get; set; }

        /// <summary>
        /// onIdle runs first so every field has a defined value; InitConnectionState can then
        /// switch the record to connected if a matching connection is already up.
        /// </summary>
        private ConnState()
        {
            this.onIdle();
            this.InitConnectionState();
        }

        public void InitConnectionState()
        {
            RasConnectionWatcher watcher = new RasConnectionWatcher();
            watcher.Connected += (sender, e) =>
            {
                // Events for RAS entries that are not this application's are ignored.
                if (!IsSkyWinEntry(e.Connection.EntryName)) return;
                Trace.WriteLine("VPN " + e.Connection.EntryName + " connected");
                // Only state changes here; createTime and the error fields keep whatever earlier
                // calls set.
                this.state = ConnState.STATE_CONNECTED;
                onVpnConnected?.Invoke();
            };

            // Monitor when this application's VPN connection is disconnected.
            watcher.Disconnected += (sender, e) =>
            {
                if (!IsSkyWinEntry(e.Connection.EntryName)) return;
                Trace.WriteLine("VPN " + e.Connection.EntryName + " disconnected");
                // onIdle also clears any error and zeroes createTime before the callback runs.
                onIdle();
                onVpnDisconnected?.Invoke();
            };


            // No events are raised until this is set, so the handlers must be attached first.
            watcher.EnableRaisingEvents = true;

            // Picks up a connection that was already up before this instance was created.
            RasConnection c = GetSkyWinConnection();
            if (c != null)
            {
                var statistic = c.GetConnectionStatistics();
                var status = c.GetConnectionStatus();
                if (statistic != null && status != null && status.ConnectionState == RasConnectionState.Connected)
                {
                    onConnected();
                    // Overrides the start time that onConnected just set, moving it back by the
                    // time the link has already been up; a link up for 600 s gets now minus 600,
                    // so duration() counts from the real start.
                    createTime = (long)(DateTime.UtcNow - (new DateTime(1970, 1, 1)) - statistic.ConnectionDuration).TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Returns the first active RAS connection whose entry name passes IsSkyWinEntry, or null
        /// when there is none.
        /// </summary>
        private static RasConnection GetSkyWinConnection()
        {

            var connections = RasConnection.GetActiveConnections();
            foreach (RasConnection c in connections)
            {
                if (IsSkyWinEntry(c.EntryName))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>This application's VPN entries are the ones whose name starts with VPNName.</summary>
        private static bool IsSkyWinEntry(string entryName)
        {
            // A null name never matches, and the comparison is a case-sensitive prefix test.
            return entryName != null && entryName.StartsWith(VPNName);
        }



        /// <summary>
        /// 获取随机网关信息
        /// </summary>
        /// <returns></returns>
        public static AcquireWrapper GetServerIpAndPing()
        {
            // The backend call carries the account, token, chosen location and device id, plus the
            // common parameters that FeedUrl adds.
            ApiResult<AcquireWrapper> r = new ApiResult<AcquireWrapper>(
                   HttpUtil.ApiGet(new FeedUrl("/api/v2/acquire.json")
                   .add("username", ConfigUtil.Username)
                   .add("token", ConfigUtil.Token)
                   .add("location", ConfigUtil.getLoctionSelected())
                   .add("deviceId", ConfigUtil.Imsi)
                   .url()));

            AcquireWrapper wrap = r.data;
            // A failed call becomes a SkyException with the backend's status and message and Show
            // set to true.
            if (!r.isSuccess())
            {
                throw new SkyException(r.status, r.msg, true);
            }
            LogUtil.Log("开始ping...");
            // One thread per gateway, direct and relay alike, so all pings run at once; each
            // thread writes only its own Gateway's pingTime, and the Join loop waits for all of
            // them, so the call takes about as long as the slowest ping (up to its 5 s timeout).
            List<Thread> list = new List<Thread>();
            foreach (Gateway gw in wrap.gateways)
            {
                Thread t = new Thread(IpPing);
                t.Start(gw);
                list.Add(t);
            }
            foreach (Gateway gw in wrap.relayGateways)
            {
                Thread t = new Thread(IpPing);
                t.Start(gw);
                list.Add(t);
            }
            foreach (Thread t in list)
            {
                t.Join();
            }
            LogUtil.Log("ping完成");
            // Gateways that did not answer still carry the 100000 default set by the Gateway
            // constructor.
            return wrap;
        }

        public static void ImportCertificate(String cert)
        {
            LogUtil.Log("导入证书");

            try
            {
                // The certificate text is turned into bytes with the system default encoding, and
                // its key is kept in the machine key store.
                X509Certificate2 certification = new X509Certificate2(Encoding.Default.GetBytes(cert), "", X509KeyStorageFlags.MachineKeySet);
                var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // Removing before adding lets a repeated import replace a copy already in the
                // LocalMachine root store.
                store.Remove(certification);
                store.Add(certification);
                store.Close();

            }
            catch (Exception e)
            {
                LogUtil.Log(e);
                // Every failure, whether parsing the certificate or opening the store, becomes
                // ERROR_OTHER; the original exception is only logged.
                throw new SkyException(ERROR_OTHER, "导入证书错误");
            }
        }
        /// <summary>
        /// Writes a phone-book entry named VPNName that points at the given server address and uses
        /// the system's IKEv2 VPN device.
        /// </summary>
        public static void CreateVPN(String updateVPNip)
        {

            LogUtil.Log("创建VPN配置...");
            try
            {
                LogUtil.Log("当前系统是:" + ComputerInfo.GetOsVersionBuild());
                LogUtil.Log("当前应用 " + ConfigUtil.VersionStr);
                // 获取拨号设备信息
                var devices = RasDevice.GetDevices();
                if (devices == null)
                {
                    throw new SkyException(ERROR_OTHER, "未找到支持的VPN设备，请查看Windows系统设备管理器中的网络适配器是否有IKEv2设备");
                }
                RasDevice device = null;
                // The loop does not stop at the first match, so the last IKEv2 VPN device listed
                // is the one used.
                foreach (var item in devices)
                {
                    if ((item != null) && (item.Name != null))
                    {
                        LogUtil.Log("系统支持的VPN类型：" + item.Name);
                        // ikev2 （Win7 不包含ident有空格，Win10 中device.Name包含ident ）
                        if (item.DeviceType == RasDeviceType.Vpn && item.Name.ToLower().Contains("ikev2"))
                        {
                            device = item;
                        }
                    }

                }
                if (device != null)
                {
                    LogUtil.Log("找到匹配VPN类型：" + device.Name);
                }
                else
                {
                    LogUtil.Log("未找到匹配VPN类型：ikev2");
                    throw new SkyException(ERROR_OTHER, "您的系统不支持IKEv2 VPN");
                }

                //生成的是否开启智能加速
                ConfigUtil.IsSmartRouteOn();

                string entryName = VPNName;

                RasEntry entry = null;

                using RasPhoneBook pbk = ConnState.OpenPbk();
                // On major version 6 with a build number starting with '7', the entry is created
                // with the numeric strategy value; every other system uses IkeV2Only.
                if (System.Environment.OSVersion.Version.Major == 6)
                {
                    if (System.Environment.OSVersion.Version.Build.ToString()[0] == '7')
                    {
                        LogUtil.Log("CreateVpnEntry路径1");
                        entry = RasEntry.CreateVpnEntry(entryName, updateVPNip, (RasVpnStrategy)15, device);
                    }
                    else
                    {
                        LogUtil.Log("CreateVpnEntry路径2");
                        entry = RasEntry.CreateVpnEntry(entryName, updateVPNip, RasVpnStrategy.IkeV2Only, device);
                    }
                }
                else
                {
                    LogUtil.Log("CreateVpnEntry路径3");
                    entry = RasEntry.CreateVpnEntry(entryName, updateVPNip, RasVpnStrategy.IkeV2Only, device);
                }

                // With smart routing on, the tunnel does not become the default gateway, so only
                // the routes that addRoute installs go through it; with it off, all traffic uses
                // the VPN.
                if (ConfigUtil.IsSmartRouteOn())
                {
                    LogUtil.Log("智能加速：开启");
                    entry.Options.RemoteDefaultGateway = false;

                }
                else
                {
                    LogUtil.Log("智能加速：关闭");
                    entry.Options.RemoteDefaultGateway = true;
                }

                // Metric 1 on both IP versions makes the VPN interface preferred over interfaces
                // with higher metrics.
                entry.IPv6InterfaceMetric = 1;
                entry.IPv4InterfaceMetric = 1;
                pbk.Entries.Add(entry);
            }
            catch (RasException e)
            {
                LogUtil.Log(e);
                throw new SkyException(e.ErrorCode, "创建VPN Entry失败:\n" + e.Message);
            }
            catch (Exception e)
            {
                LogUtil.Log(e);
                throw new SkyException(ERROR_OTHER, "创建VPN Entry失败:\n" + e.Message);
            }
        }


        public interface VpnListener
        {
            void onEvent();
        }

        public static string GetPbkPath()
        {
            // CreateVPN, DialToVPN and DeleteVPN all use this user phone-book path, so they all
            // see the same entry.
            string pbkPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
            return pbkPath;
        }

        /// <summary>
        /// The caller owns the returned phone book and must dispose it.
        /// </summary>
        public static RasPhoneBook OpenPbk()
        {
            RasPhoneBook pbk = new RasPhoneBook();
            pbk.Open(GetPbkPath());
            return pbk;
        }

        /// <summary>
        /// Expects the VPNName entry that CreateVPN wrote to the user phone book.
        /// </summary>
        public static void DialToVPN(String username, String password)
        {

            LogUtil.Log("VPN连接拨号...");

            try
            {
                using RasDialer dialer = new RasDialer();
                dialer.EntryName = VPNName;
                // Stored credentials are turned off so that only the supplied username and
                // password are sent.
                dialer.AllowUseStoredCredentials = false;
                dialer.PhoneBookPath = ConnState.GetPbkPath();
                dialer.Credentials = new System.Net.NetworkCredential(username, password);
                dialer.Timeout = 8000;
                // Dial blocks until the link is up or the 8000 ms timeout passes; a failure is
                // raised as RasException.
                var handle = dialer.Dial();
                if (handle.IsInvalid)
                {
                    throw new SkyException(ERROR_OTHER, "拨号错误:RasHandle invalide");
                }

            }
            catch (RasException e)
            {
                LogUtil.Log(e);
                throw new SkyException(e.ErrorCode, "拨号错误:" + e.Message);
            }

        }

        public static void DisconnectVPN()
        {
            try
            {
                // Does nothing when no matching connection is active; errors from HangUp are
                // written to the trace and swallowed.
                var c = GetSkyWinConnection();
                if (c != null)
                {
                    LogUtil.Log("执行连接断开");
                    c.HangUp();
                    LogUtil.Log("断开成功");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("断开错误，忽略:" + e.Message);
            }
        }

        public static void DeleteVPN()
        {
            using RasPhoneBook pbk = OpenPbk();
            // A missing entry is not an error; a failed removal becomes a SkyException with Show
            // set to true.
            if (pbk.Entries.Contains(VPNName))
            {
                try
                {
                    LogUtil.Log("删除VPN配置");
                    pbk.Entries.Remove(VPNName);
                }
                catch (Exception e)
                {
                    LogUtil.Log("删除VPN配置失败:" + e.Message);
                    throw new SkyException(ERROR_OTHER, "删除VPN配置失败，如果重复出现，请重启电脑后重试", true);
                }
            }
        }

        /// <summary>
        /// Same as DeleteVPN, but any failure is only traced.
        /// </summary>
        public static void DeleteVPNQuiet()
        {
            try
            {
                DeleteVPN();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Runs only when smart routing is on. It finds the tunnel's route, installs one route
        /// through it for each line of the route config file, then adds the smart DNS server to the
        /// VPN interface.
        /// </summary>
        public static void addRoute(AcquireWrapper wrapper)
        {
            if (ConfigUtil.IsSmartRouteOn())
            {
                LogUtil.Log("添加智能路由表");
                List<IPForwardRow> ipfs = new List<IPForwardRow>();
                IPForwardRow[] t;
                RouteTableManager.GetIpForwardTable(out t);
                foreach (IPForwardRow row in t)
                {
                    // The tunnel's routes are recognised by a next hop whose text starts with the
                    // prefix "10.123.".
                    if (row.NextHop.ToString().StartsWith("10.123."))
                    {
                        new RouteRule(row.Metric, row.NextHop.ToString(), row.IfIndex, (int)RouteTableManager.IpToUint(row.Mask));
                        ipfs.Add(row);
                    }
                }

                if (ipfs.Count == 0)
                {
                    LogUtil.Log("错误，未能找到VPN连接对应的interface");
                }


                if (ipfs.Count() > 0)
                {
                    // When several rows match, the one with the lowest metric supplies the next
                    // hop, interface index and metric for every new route.
                    IPForwardRow selectRow = ipfs.OrderBy(a => a.Metric).ToList()[0];
                    try
                    {
                        List<String> lines = ConfigUtil.ReadRouteConfigFile();
                        int count = 0;
                        foreach (var l in lines)
                        {
                            try
                            {
                                string[] ss = l.Split(' ');
                                RouteTableManager.CreateIpForwardEntry(RouteTableManager.UintToIp(RouteTableManager.IPToInt(ss[0])), System.Net.IPAddress.Parse(ss[1]), selectRow.NextHop, selectRow.IfIndex, selectRow.Metric);
                                count++;
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                        LogUtil.Log("添加智能路由条数:" + count);
                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine(e.StackTrace);
                    }
                }

                System.Net.IPAddress dnsAddress;
                // smartDns must parse as an IP address, and the parsed address is written back as
                // text, so only address text reaches the netsh command.
                if (StringUtil.isNotBlank(wrapper.smartDns) && System.Net.IPAddress.TryParse(wrapper.smartDns.Trim(), out dnsAddress))
                {
                    string smartDns = dnsAddress.ToString();
                    LogUtil.Log("netsh interface ipv4 add dnsserver \""+ VPNName + "\" address=" + smartDns + " index=1");

                    LogUtil.Log("设置智能路由DNS:" + smartDns);

                    // The netsh command is sent through cmd's standard input, followed by exit.
                    Process process = new Process();
                    process.StartInfo.FileName = "cmd.exe";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.StandardInput.WriteLine("netsh interface ipv4 add dnsserver \""+ VPNName + "\" address=" + smartDns + " index=1");
                    process.StandardInput.WriteLine("exit");
                    process.Close();
                }
            }
        }

        /// <summary>
        /// Thread entry for GetServerIpAndPing, which is why it takes an object; the argument must
        /// be a Gateway.
        /// </summary>
        public static void IpPing(object obj)
        {
            Gateway gw = (Gateway)obj;

            using Ping ping = new Ping();

            PingOptions Options = new PingOptions();
            // Sends a 4-byte payload without fragmentation and waits at most 5000 ms.
            Options.DontFragment = true;
            string data = "Test";
            byte[] DataAsBytes = Encoding.ASCII.GetBytes(data);
            int Timeout = 5000;
            PingReply Reply;
            try
            {
                Reply = ping.Send(gw.ip, Timeout, DataAsBytes, Options);
            }
            catch (Exception e)
            {
                // An unresolvable gateway or a network that is down keeps the default ping time.
                LogUtil.Log(e);
                // A failed send leaves pingTime at its default.
                return;
            }
            // Timeouts and other non-success replies also leave pingTime at its default.
            if (Reply.Status == IPStatus.Success)
            {
                gw.pingTime = Reply.RoundtripTime;
            }
        }



        public delegate void WhenVpnConnected();

        public delegate void WhenVpnDisconnected();

    }
}
