// Stand-in for the DotRas library (Windows' dial-up/VPN API): the one VPN device a Windows
// machine offers for IKEv2.
using System.Collections.ObjectModel;

namespace DotRas
{
    public enum RasDeviceType
    {
        Modem,
        Isdn,
        Vpn
    }

    public class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        public static ReadOnlyCollection<RasDevice> GetDevices()
        {
            return new ReadOnlyCollection<RasDevice>(new[]
            {
                new RasDevice { Name = "WAN Miniport (IKEv2)", DeviceType = RasDeviceType.Vpn }
            });
        }
    }
}
