using System.Net;
using WpfApp.route;
using Xunit;

namespace WpfApp.Tests
{
    public class RouteTableManagerTests
    {
        [Fact]
        public void RouteLineAddressesRoundTrip()
        {
            // addRoute turns each "network mask" line through IPToInt and UintToIp.
            Assert.Equal("1.0.8.0", RouteTableManager.UintToIp(RouteTableManager.IPToInt("1.0.8.0")).ToString());
            Assert.Equal(RouteTableManager.IPToInt("10.123.0.1"), RouteTableManager.IpToUint(IPAddress.Parse("10.123.0.1")));
        }

        [Fact]
        public void AddressesKeepNetworkByteOrderAsTheRouteTableDoes()
        {
            // MIB_IPFORWARDROW keeps the address bytes in order: 255.255.255.0 reads as 0x00FFFFFF.
            Assert.Equal(0x00FFFFFFu, RouteTableManager.IpToUint(IPAddress.Parse("255.255.255.0")));
            Assert.Equal("10.0.0.1", RouteTableManager.UintToIp(0x0100000Au).ToString());
        }
    }
}
