using System.Net;

namespace WpfApp.route
{
    /// <summary>
    /// One row of the IPv4 route table, as GetIpForwardTable gives it.
    /// </summary>
    class IPForwardRow
    {
        public IPAddress Dest { get; set; }
        public IPAddress Mask { get; set; }
        public IPAddress NextHop { get; set; }
        public uint IfIndex { get; set; }
        public int Metric { get; set; }
    }
}
