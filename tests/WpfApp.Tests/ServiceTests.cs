/*
 * Replays the program's HTTP client calls against an in-process API server that ServerFixture
 * starts once for the class. Each helper builds its request through FeedUrl and HttpUtil the way a
 * page does and wraps the reply in ApiResult. AutoRegister and Locations also write the returned
 * user and location data into ConfigUtil, and later calls read username, token and cached
 * locations from there. Tests that need an account therefore call Start first. Tests change or
 * read server state directly through the fixture's Store, for example to mark an order paid or to
 * read a stored ticket log.
 */
using ApiServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WpfApp.http;
using WpfApp.model;
using WpfApp.route;
using WpfApp.utils;
using Xunit;
using User = WpfApp.model.User;
using Ticket = WpfApp.model.Ticket;
using Store = ApiServer.Store;

namespace WpfApp.Tests
{
    /// <summary>The service's stand-in, started in-process on a loopback port.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, so the real address is known only from
        /// App.Urls after the server has started.
        /// </summary>
        public readonly WebApplication App = Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
        public readonly Store Store;
        public readonly string Root;

        public ServerFixture()
        {
            // The server is started synchronously in the constructor because Root is read from
            // App.Urls on the next line.
            App.StartAsync().GetAwaiter().GetResult();
            Root = App.Urls.First();
            Store = App.Services.GetRequiredService<Store>();
        }

        public void Dispose()
        {
            // Stops the server once every test in the class has finished.
            App.StopAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>Each call as the program's pages make it, for a new device each test.</summary>
    public class ServiceTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ServiceTests(ServerFixture server)
        {
            this.server = server;
            // apiRoot is static, so each test instance points it back at this server; the fallback
            // test replaces it with failing roots.
            HttpUtil.apiRoot = new[] { server.Root };
        }

        // MainWindow.AutoRegister for a device with no saved user.
        private static async Task<ApiResult<User>> AutoRegister(string deviceId = null)
        {
            // A newly generated username and a cleared token make each registration act like a
            // first start.
            ConfigUtil.Username = User.generateUsernameFromSystem();
            ConfigUtil.Token = null;
            // The secret hashes the username with deviceId when one is given and with Imsi
            // otherwise, while deviceId is always sent as Imsi, so a different deviceId makes the
            // secret disagree with the device.
            ApiResult<User> result = new ApiResult<User>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/autoRegister.json")
                .add("username", ConfigUtil.Username)
                .add("secret", User.hashSecret(ConfigUtil.Username, deviceId ?? ConfigUtil.Imsi))
                .add("deviceId", ConfigUtil.Imsi)
                .add("deviceName", Environment.MachineName)
                .add("imsi", ConfigUtil.Imsi)
                .url()));
            // Only a successful reply is saved; on failure, Username is left set and Token stays
            // null.
            if (result.isSuccess())
            {
                ConfigUtil.SaveUserInfo(result.data.username, result.data.token);
            }
            return result;
        }

        // MainWindow.LoadLocationForCache, VipRecover.RefreshLocationData and Recharge.paymentCheck.
        private static async Task<ApiResult<LocationWrapper>> Locations()
        {
            ApiResult<LocationWrapper> result = new ApiResult<LocationWrapper>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/locations.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).url()));
            if (result.isSuccess())
            {
                // The cached wrapper is what GetServerIpAndPing and the route table check read
                // later.
                ConfigUtil.SaveLocationCache(result.data);
            }
            return result;
        }

        private static async Task Start()
        {
            Assert.True((await AutoRegister()).isSuccess());
            Assert.True((await Locations()).isSuccess());
        }

        // Recharge.charge
        private static async Task<ApiResult<Charge>> Charge(string productId, string payMethod)
        {
            return new ApiResult<Charge>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/payment/pcCharge.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token)
                .add("productId", productId).add("paymentChannel", payMethod).url()));
        }

        // VipRecover.DoVipRecover
        private static async Task<ApiResult<User>> Recover(string paymentId)
        {
            return new ApiResult<User>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/vipRecover.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).add("paymentId", paymentId).url()));
        }

        /// <summary>
        /// Creates a month order with the PAY_WX method and marks it paid directly in the Store,
        /// which gives the user membership time without any payment step.
        /// </summary>
        private async Task<string> PaidOrder()
        {
            string orderNo = (await Charge("month", PaymentConfig.PAY_WX)).data.orderNo;
            server.Store.MarkPaid(orderNo);
            return orderNo;
        }

        [Fact]
        public async Task AutoRegisterThenCacheLocations()
        {
            ApiResult<User> registered = await AutoRegister();
            Assert.True(registered.isSuccess());
            Assert.Equal(registered.data.token, ConfigUtil.Token);
            // A freshly registered user starts with no membership time.
            Assert.Equal(0L, registered.data.pcVipTimeLeft);

            ApiResult<LocationWrapper> locations = await Locations();
            Assert.True(locations.isSuccess());
            Assert.True(ConfigUtil.IsLocationCached());
            LocationWrapper cached = ConfigUtil.locationWrapper;
            Assert.Equal(new[] { "hk1", "jp1" }, cached.locations.Select(l => l.location));
            Assert.Equal(new[] { "month", "year" }, cached.products.Select(p => p.id));
            Assert.Equal(new[] { "wx", "alipay", "pp" }, cached.products[0].paymentConfigs.Select(p => p.payMethod));
            Assert.Equal(registered.data.username, cached.user.username);
            Assert.False(cached.user.isBlocked());

            // The secret is hashed with "another-device" while Imsi is sent as the device, so the
            // server rejects it with ERROR_PASSWORD_WRONG.
            ApiResult<User> wrongSecret = await AutoRegister("another-device");
            Assert.Equal(ConnState.ERROR_PASSWORD_WRONG, wrongSecret.status);
        }

        [Fact]
        public async Task AcquireNeedsMembershipTimeThenPingsGateways()
        {
            await Start();
            ConfigUtil.setLoctionSelected("hk1");
            // With no paid time, acquiring a gateway for the selected location is refused, and
            // Show is set so the error is meant to be displayed.
            SkyException refused = Assert.Throws<SkyException>(() => ConnState.GetServerIpAndPing());
            Assert.Equal(ConnState.ERROR_PAYMENT_ERROR, refused.Code);
            Assert.True(refused.Show);

            await PaidOrder();
            AcquireWrapper wrapper = ConnState.GetServerIpAndPing();
            Gateway gateway = Assert.Single(wrapper.gateways);
            Assert.Single(wrapper.relayGateways);
            Assert.Equal("127.0.0.1", gateway.ip);
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", gateway.cert);
            // 100000 is the time a gateway keeps when no ping succeeds, so a lower value shows
            // that a ping was measured.
            Assert.True(gateway.pingTime < 100000, "the gateway was pinged");
            // A gateway that cannot be resolved keeps the default time instead of ending the program.
            Gateway unresolved = new Gateway(JsonUtils.read(@"{""ip"": ""gateway.invalid""}"));
            // The .invalid name can never resolve, so the ping fails and the default of 100000 is
            // kept.
            ConnState.IpPing(unresolved);
            Assert.Equal(100000, unresolved.pingTime);
            Assert.False(wrapper.user.isVipExpired());
        }

        [Fact]
        public async Task RouteTableDownloadsAndRecordsItsSaveTime()
        {
            await Start();
            // Resetting the save time to 0 makes the cached routeTableLastUpdate newer, which is
            // the condition for downloading the table.
            ConfigUtil.setRouteTableSaveTime(0);
            // Accelerate.loadRouteTable
            Assert.True(ConfigUtil.locationWrapper.routeTableLastUpdate > ConfigUtil.getRouteTableSaveTime());
            ApiResult<RouteTable> res = new ApiResult<RouteTable>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/routeTable.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).url()));
            Assert.True(res.isSuccess());
            File.WriteAllText("./routeData.txt", res.data.content);
            ConfigUtil.setRouteTableSaveTime(res.data.updateTime);

            // After the save time is set to the server's update time, the same check no longer
            // asks for a new download.
            Assert.Equal(ConfigUtil.locationWrapper.routeTableLastUpdate, ConfigUtil.getRouteTableSaveTime());
            List<string> lines = ConfigUtil.ReadRouteConfigFile();
            // Every line must start with a dotted network address that survives IPToInt and
            // UintToIp unchanged.
            Assert.NotEmpty(lines);
            // ConnState.addRoute reads each line as "network mask".
            Assert.All(lines, l => Assert.Equal(l.Split(' ')[0], RouteTableManager.UintToIp(RouteTableManager.IPToInt(l.Split(' ')[0])).ToString()));
        }

        [Fact]
        public async Task TicketIsPostedWithTheLogAndListed()
        {
            await Start();
            // This marker has to turn up in the log stored with the ticket, which shows that
            // GetLogString output is sent as the log field.
            LogUtil.Log("ticket-log-marker");
            // Questions.SubmitNewTicket_Click
            FeedUrl newTicket(string content) => new FeedUrl("/api/ticket/new.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token)
                .add("fromUser", "true").add("content", content).add("log", LogUtil.GetLogString());
            ApiResult<List<Ticket>> posted = new ApiResult<List<Ticket>>(await HttpUtil.ApiPostAsync(newTicket("无法连接 日本线路")));
            Assert.True(posted.isSuccess());
            Assert.Contains("ticket-log-marker", server.Store.Tickets(server.Store.Authenticate(ConfigUtil.Username, ConfigUtil.Token)).Single().Log);

            // Content made only of spaces is rejected with ERROR_OTHER, so the listing below still
            // holds a single ticket.
            ApiResult<List<Ticket>> blank = new ApiResult<List<Ticket>>(await HttpUtil.ApiPostAsync(newTicket("  ")));
            Assert.Equal(ConnState.ERROR_OTHER, blank.status);

            // Questions.UpdateUI
            ApiResult<List<Ticket>> listed = new ApiResult<List<Ticket>>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/ticket/listTicket.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).url()));
            Ticket ticket = Assert.Single(listed.data);
            Assert.Equal("无法连接 日本线路", ticket.content);
            // Tickets posted with fromUser set to true are listed with this author label.
            Assert.Equal("我:", ticket.fromUserStr);
        }

        [Fact]
        public void TicketLogKeepsWhatPingThreadsLog()
        {
            // Clearing first keeps lines logged by earlier tests out of the counts.
            LogUtil.Clear();
            Exception failed = new Exception("ping-failed");
            Thread pinging = new Thread(() => { for (int i = 0; i < 20000; i++) LogUtil.Log(failed); });
            pinging.Start();
            for (int i = 0; i < 20000; i++) LogUtil.Log("line");
            pinging.Join();
            string[] lines = LogUtil.GetLogString().Split('\n');
            // Both counts must be exactly 20000, so any line lost or merged while the two threads
            // log at the same time fails the test; Log(Exception) writes just the message as its
            // own line.
            Assert.Equal(20000, lines.Count(l => l == "ping-failed"));
            Assert.Equal(20000, lines.Count(l => l == "line"));
        }

        [Fact]
        public async Task ChargeGivesQrcodeOrLinkOrderThatStaysUnpaid()
        {
            await Start();
            ApiResult<Charge> qrcode = await Charge("month", PaymentConfig.PAY_WX);
            Assert.True(qrcode.isSuccess());
            Assert.Equal("qrcode", qrcode.data.type);
            // param1 carries the price of the month product.
            Assert.Equal("30.00", qrcode.data.param1);
            string page = await new HttpClient().GetStringAsync(qrcode.data.payUrl);
            Assert.Contains(qrcode.data.orderNo, page);
            // The payment page from payUrl names the order and still shows it as unpaid, because
            // nothing has paid it.
            Assert.Contains("未支付", page);

            ApiResult<Charge> link = await Charge("year", PaymentConfig.PAY_PAYPAL);
            Assert.Equal("link", link.data.type);

            Assert.Equal(ConnState.ERROR_NOT_FOUND, (await Charge("no-such-product", PaymentConfig.PAY_WX)).status);
            // An unknown product and an unknown payment method both return ERROR_NOT_FOUND.
            Assert.Equal(ConnState.ERROR_NOT_FOUND, (await Charge("month", "no-such-method")).status);
        }

        [Fact]
        public async Task MembershipIsRecoveredByAPaidOrderNumber()
        {
            await Start();
            string unpaid = (await Charge("month", PaymentConfig.PAY_WX)).data.orderNo;
            string owner = ConfigUtil.Username;
            // An order that has not been paid cannot be used to recover membership.
            Assert.Equal(ConnState.ERROR_NOT_FOUND, (await Recover(unpaid)).status);
            server.Store.MarkPaid(unpaid);

            // Registering again replaces the saved username and token, so recovery below is
            // requested from a different account than the order's owner.
            await Start();
            ApiResult<User> recovered = await Recover(unpaid);
            Assert.True(recovered.isSuccess());
            // Recovery returns the owner's account, which is then saved to take over its token.
            Assert.Equal(owner, recovered.data.username);
            ConfigUtil.SaveUserInfo(recovered.data.username, recovered.data.token);
            Assert.True((await Locations()).isSuccess());
            // The month order grants at least 29 days of membership: 29 × 24 × 3600 = 2,505,600
            // seconds.
            Assert.True(ConfigUtil.locationWrapper.user.pcVipTimeLeft > 29 * 24 * 3600);
        }

        [Fact]
        public async Task RenewLogListsPaidOrders()
        {
            await Start();
            string orderNo = await PaidOrder();
            // This year order stays unpaid, so only the paid month order should appear in the
            // renew log.
            await Charge("year", PaymentConfig.PAY_WX);
            // VipRenewLog.UpdateUI
            ApiResult<RenewLogWrapper> logs = new ApiResult<RenewLogWrapper>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/vipRenewLogs.json")
                .add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).url()));
            RenewLog log = Assert.Single(logs.data.vipRenewLogs);
            // The log entry gives the month product's description, price and 30-day duration,
            // together with the paid order number.
            Assert.Equal(("月卡", "30.00", 30, orderNo), (log.desc, log.cost, log.duration, log.paymentId));
        }

        [Fact]
        public async Task HttpUtilFallsBackPastFailingRootsAndFailsWhenAllDo()
        {
            await Start();
            // Nothing listens on port 1, so requests to this root fail to connect.
            string down = "http://127.0.0.1:1";
            // This root answers, but with a page instead of the JSON the API call expects, so
            // HttpUtil must move on to the next root.
            string noJson = server.Root + "/api/faq.html?path=";
            string url = new FeedUrl("/api/locations.json").add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).url();

            HttpUtil.apiRoot = new[] { down, noJson, server.Root };
            // The synchronous ApiGet reaches the third root after the first two fail.
            Assert.True(new ApiResult<LocationWrapper>(HttpUtil.ApiGet(url)).isSuccess());

            HttpUtil.apiRoot = new[] { down, noJson };
            // With every root failing, the async GET throws a SkyException with ERROR_NETWORK
            // instead of returning a result.
            SkyException e = await Assert.ThrowsAsync<SkyException>(() => HttpUtil.ApiGetAsync(url));
            Assert.Equal(ConnState.ERROR_NETWORK, e.Code);
            // POST follows the same fallback and fails the same way.
            e = await Assert.ThrowsAsync<SkyException>(() => HttpUtil.ApiPostAsync(new FeedUrl("/api/ticket/new.json")));
            Assert.Equal(ConnState.ERROR_NETWORK, e.Code);
        }
    }
}
