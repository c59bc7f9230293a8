// Stand-in for the accelerator service: its users, tickets and orders, in memory. Payment is a
// billing service and is not rebuilt: orders stay unpaid unless a test calls MarkPaid.
using System.Security.Cryptography;
using System.Text;

namespace ApiServer;

public class User
{
    public string Username, Secret, Token, Channel, Alias;
    public int Status;
    public DateTime VipEnd;

    public long TimeLeft() => Math.Max(0, (long)(VipEnd - DateTime.Now).TotalSeconds);
}

public class Ticket
{
    public int Id;
    public User Owner;
    public string Content, Log;
    public bool FromUser;
    public long CreateTimeMills;
}

public class Order
{
    public int Id;
    public User Owner;
    public string OrderNo, ProductId, ProductName, PayMethod;
    public double Price;
    public int Days;
    public bool Paid;
    public DateTime PaidAt;
}

public class Store
{
    private readonly object sync = new();
    private readonly Dictionary<string, User> users = new();
    private readonly List<Ticket> tickets = new();
    private readonly List<Order> orders = new();

    public static string HashSecret(string username, string deviceId) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(username + deviceId))).ToLowerInvariant();

    /// <summary>Null when the secret does not match; a new username gets a user with no time.</summary>
    public User Register(string username, string secret, string deviceId, string channel, string alias)
    {
        if (string.IsNullOrWhiteSpace(username) || secret != HashSecret(username, deviceId ?? ""))
        {
            return null;
        }
        lock (sync)
        {
            if (users.TryGetValue(username, out User known))
            {
                return known.Secret == secret ? known : null;
            }
            User user = new() { Username = username, Secret = secret, Token = Guid.NewGuid().ToString("N"), Channel = channel, Alias = alias, VipEnd = DateTime.Now };
            users.Add(username, user);
            return user;
        }
    }

    public User Authenticate(string username, string token)
    {
        lock (sync)
        {
            return username != null && users.TryGetValue(username, out User user) && user.Token == token ? user : null;
        }
    }

    public List<Ticket> Tickets(User owner)
    {
        lock (sync)
        {
            return tickets.Where(t => t.Owner == owner).ToList();
        }
    }

    public void AddTicket(User owner, string content, bool fromUser, string log)
    {
        lock (sync)
        {
            tickets.Add(new Ticket
            {
                Id = tickets.Count + 1, Owner = owner, Content = content, FromUser = fromUser, Log = log,
                CreateTimeMills = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
    }

    public Order NewOrder(User owner, string productId, string productName, double price, int days, string payMethod)
    {
        lock (sync)
        {
            Order order = new()
            {
                Id = orders.Count + 1, OrderNo = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Random.Shared.Next(100000, 999999),
                Owner = owner, ProductId = productId, ProductName = productName, Price = price, Days = days, PayMethod = payMethod
            };
            orders.Add(order);
            return order;
        }
    }

    public Order FindOrder(string orderNo)
    {
        lock (sync)
        {
            return orders.FirstOrDefault(o => o.OrderNo == orderNo);
        }
    }

    public List<Order> PaidOrders(User owner)
    {
        lock (sync)
        {
            return orders.Where(o => o.Paid && o.Owner == owner).ToList();
        }
    }

    /// <summary>
    /// For tests only (no path reaches it): marks the order paid and adds the product's days to
    /// its owner's membership, which the renew log then lists.
    /// </summary>
    public void MarkPaid(string orderNo)
    {
        lock (sync)
        {
            Order order = orders.First(o => o.OrderNo == orderNo);
            if (order.Paid)
            {
                return;
            }
            order.Paid = true;
            order.PaidAt = DateTime.Now;
            User owner = order.Owner;
            owner.VipEnd = (owner.VipEnd > order.PaidAt ? owner.VipEnd : order.PaidAt).AddDays(order.Days);
        }
    }
}
