// Stand-in for the accelerator service's API, as the program calls it (see the README): answers
// computed from the request, the catalog (catalog.json) and what the Store holds.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace ApiServer;

public static class Server
{
    // Error codes as the program's ConnState names them.
    const int PaymentError = -4, UserNotExist = -7, PasswordWrong = -8, NotFound = -10, Other = -999;

    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddSingleton<Store>();
        WebApplication app = builder.Build();
        Store store = app.Services.GetRequiredService<Store>();
        JsonObject catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json"))).AsObject();
        JsonArray locations = catalog["locations"].AsArray();
        JsonArray products = catalog["products"].AsArray();
        JsonObject routeTable = catalog["routeTable"].AsObject();

        JsonNode Copy(string key) => catalog[key]?.DeepClone();
        JsonObject Find(JsonArray items, string key, string value) =>
            items.Select(i => i.AsObject()).FirstOrDefault(i => (string)i[key] == value);
        IResult WithUser(string username, string token, Func<User, IResult> answer)
        {
            User user = store.Authenticate(username, token);
            return user == null ? Reply(UserNotExist, "用户不存在或登录已失效") : answer(user);
        }
        IResult Authed(HttpRequest req, Func<User, IResult> answer) => WithUser(req.Query["username"], req.Query["token"], answer);
        JsonObject TicketList(User user) => new()
        {
            ["tickets"] = new JsonArray(store.Tickets(user).Select(t => (JsonNode)new JsonObject
            {
                ["id"] = t.Id, ["content"] = t.Content, ["createTimeMills"] = t.CreateTimeMills, ["fromUser"] = t.FromUser
            }).ToArray())
        };
        JsonArray Gateways(JsonObject location, string key) => new(location[key].AsArray().Select(g => (JsonNode)new JsonObject
        {
            ["ip"] = (string)g["ip"], ["location"] = (string)location["location"], ["cert"] = (string)catalog["cert"], ["port"] = (string)g["port"]
        }).ToArray());

        app.MapGet("/api/autoRegister.json", (HttpRequest req) =>
        {
            User user = store.Register(req.Query["username"], req.Query["secret"], req.Query["deviceId"], req.Query["channel"], req.Query["alias"]);
            return user == null ? Reply(PasswordWrong, "密钥错误") : Reply(0, "", UserJson(user));
        });

        app.MapGet("/api/locations.json", (HttpRequest req) => Authed(req, user => Reply(0, "", new JsonObject
        {
            ["homePage"] = Copy("homePage"), ["support"] = Copy("support"), ["share"] = Copy("share"), ["notice"] = Copy("notice"),
            ["version"] = Copy("version"), ["payFromAliPay"] = Copy("payFromAliPay"), ["payFromWx"] = Copy("payFromWx"),
            ["paymentConfigs"] = Copy("paymentConfigs"),
            ["products"] = new JsonArray(products.Select(p =>
            {
                JsonObject product = p.DeepClone().AsObject();
                product.Remove("days");
                return (JsonNode)product;
            }).ToArray()),
            ["locations"] = new JsonArray(locations.Select(l => (JsonNode)new JsonObject
            {
                ["location"] = (string)l["location"], ["country"] = (string)l["country"], ["name"] = (string)l["name"]
            }).ToArray()),
            ["routeTableLastUpdate"] = routeTable["updateTime"].DeepClone(),
            ["user"] = UserJson(user),
            ["createTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        })));

        app.MapGet("/api/v2/acquire.json", (HttpRequest req) => Authed(req, user =>
        {
            JsonObject location = Find(locations, "location", req.Query["location"]);
            if (location == null)
            {
                return Reply(NotFound, "线路不存在");
            }
            if (user.TimeLeft() == 0)
            {
                return Reply(PaymentError, "会员时间已到期，请先购买套餐");
            }
            return Reply(0, "", new JsonObject
            {
                ["geo"] = (string)location["country"], ["smartDns"] = Copy("smartDns"), ["user"] = UserJson(user),
                ["gateways"] = Gateways(location, "gateways"), ["relayGateways"] = Gateways(location, "relayGateways")
            });
        }));

        app.MapGet("/api/routeTable.json", (HttpRequest req) => Authed(req, user => Reply(0, "", routeTable.DeepClone().AsObject())));

        app.MapGet("/api/ticket/listTicket.json", (HttpRequest req) => Authed(req, user => Reply(0, "", TicketList(user))));

        app.MapPost("/api/ticket/new.json", async (HttpRequest req) =>
        {
            IFormCollection form = await req.ReadFormAsync();
            return WithUser(form["username"], form["token"], user =>
            {
                string content = form["content"];
                if (string.IsNullOrWhiteSpace(content))
                {
                    return Reply(Other, "请输入内容");
                }
                store.AddTicket(user, content, form["fromUser"] == "true", form["log"]);
                return Reply(0, "", TicketList(user));
            });
        });

        app.MapGet("/api/payment/pcCharge.json", (HttpRequest req) => Authed(req, user =>
        {
            JsonObject product = Find(products, "id", req.Query["productId"]);
            string payMethod = req.Query["paymentChannel"];
            if (product == null || Find(catalog["paymentConfigs"].AsArray(), "payMethod", payMethod) == null)
            {
                return Reply(NotFound, "商品或支付方式不存在");
            }
            Order order = store.NewOrder(user, (string)product["id"], (string)product["name"], (double)product["price"], (int)product["days"], payMethod);
            return Reply(0, "", new JsonObject
            {
                ["orderNo"] = order.OrderNo, ["payUrl"] = $"{req.Scheme}://{req.Host}/pay/{order.OrderNo}",
                ["param1"] = order.Price.ToString("0.00", CultureInfo.InvariantCulture), ["type"] = payMethod == "pp" ? "link" : "qrcode"
            });
        }));

        app.MapGet("/pay/{orderNo}", (string orderNo) =>
        {
            Order order = store.FindOrder(orderNo);
            return order == null
                ? Results.NotFound()
                : Html($"<h1>订单 {WebUtility.HtmlEncode(order.OrderNo)}</h1><p>{WebUtility.HtmlEncode(order.ProductName)} ￥{order.Price:0.00}</p><p>{(order.Paid ? "已支付" : "未支付")}</p>");
        });

        app.MapGet("/api/vipRecover.json", (HttpRequest req) => Authed(req, user =>
        {
            Order order = store.FindOrder(req.Query["paymentId"]);
            return order == null || !order.Paid ? Reply(NotFound, "未找到已支付的订单") : Reply(0, "", UserJson(order.Owner));
        }));

        app.MapGet("/api/vipRenewLogs.json", (HttpRequest req) => Authed(req, user => Reply(0, "", new JsonObject
        {
            ["vipRenewLogs"] = new JsonArray(store.PaidOrders(user).Select(o => (JsonNode)new JsonObject
            {
                ["type"] = 1, ["desc"] = o.ProductName, ["cost"] = o.Price.ToString("0.00", CultureInfo.InvariantCulture), ["duration"] = o.Days,
                ["createTime"] = o.PaidAt.ToString("yyyy-MM-dd HH:mm:ss"), ["orderId"] = o.Id.ToString(), ["paymentId"] = o.OrderNo
            }).ToArray())
        })));

        app.MapGet("/api/faq.html", () => Html((string)catalog["faqHtml"]));
        app.MapGet("/api/notice.html", () => Html((string)catalog["noticeHtml"]));
        return app;
    }

    static IResult Reply(int status, string msg, JsonObject data = null) =>
        Results.Text(new JsonObject { ["status"] = status, ["msg"] = msg, ["data"] = data }.ToJsonString(), "application/json; charset=utf-8");

    static IResult Html(string body) => Results.Text(body.StartsWith("<html") ? body : "<html><head><meta charset=\"utf-8\"></head><body>" + body + "</body></html>", "text/html; charset=utf-8");

    static JsonObject UserJson(User user) => new()
    {
        ["username"] = user.Username, ["token"] = user.Token, ["status"] = user.Status,
        ["pcVipEndTimeStr"] = user.VipEnd.ToString("yyyy-MM-dd HH:mm:ss"), ["pcVipTimeLeft"] = user.TimeLeft(),
        ["channel"] = user.Channel, ["alias"] = user.Alias
    };
}
