/*
 * Drives the VPN dial-up lifecycle through ConnState against the system RAS phonebook via DotRas:
 * create the entry, dial, disconnect and delete, checking the phonebook entry and the active
 * connections after each step. The theory runs once with smart route on and once with it off,
 * because that setting decides whether the entry sends all traffic through the tunnel. A second
 * test removes the entry first and expects dialling to fail with a SkyException that carries the
 * RAS error code.
 */
using DotRas;
using System.Linq;
using WpfApp.model;
using WpfApp.utils;
using Xunit;

namespace WpfApp.Tests
{
    public class ConnStateTests
    {
        private static RasEntryCollection Entries()
        {
            RasPhoneBook pbk = ConnState.OpenPbk();
            return pbk.Entries;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnectsAndDisconnectsThroughTheVpnEntry(bool smartRouteOn)
        {
            ConnState connState = ConnState.get();
            // The setting has to be stored before CreateVPN, since the RemoteDefaultGateway
            // assertion below depends on it.
            ConfigUtil.setSmartRouteOn(smartRouteOn);

            ConnState.CreateVPN("127.0.0.1");
            RasEntry entry = Entries()[ConnState.VPNName];
            Assert.Equal("127.0.0.1", entry.PhoneNumber);
            // Smart acceleration routes only the listed networks through the tunnel.
            Assert.Equal(!smartRouteOn, entry.Options.RemoteDefaultGateway);

            ConnState.DialToVPN("user", "token");
            Assert.Equal(ConnState.STATE_CONNECTED, connState.state);
            Assert.Contains(RasConnection.GetActiveConnections(), c => c.EntryName == ConnState.VPNName);

            ConnState.DisconnectVPN();
            Assert.Equal(ConnState.STATE_IDLE, connState.state);
            Assert.Empty(RasConnection.GetActiveConnections());

            ConnState.DeleteVPN();
            Assert.False(Entries().Contains(ConnState.VPNName));
        }

        [Fact]
        public void DialWithoutEntryBecomesSkyExceptionWithRasCode()
        {
            // Clears any entry left by an earlier run, so the dial below has no entry to use.
            ConnState.DeleteVPNQuiet();
            SkyException e = Assert.Throws<SkyException>(() => ConnState.DialToVPN("user", "token"));
            Assert.Equal(623, e.Code);
            Assert.StartsWith("拨号错误", e.Message);
        }
    }
}
