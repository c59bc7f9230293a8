/*
 * Wraps two IP Helper calls: reading copies the whole IPv4 route table into managed IPForwardRow
 * objects, and adding builds one native row and creates a route from it, both throwing
 * Win32Exception on a nonzero result. Reading uses the two-call pattern, first with no buffer to
 * learn the size, then with an unmanaged buffer of that size that is freed in a finally. IpToUint
 * and UintToIp convert by reinterpreting the four address bytes, so the uint's bytes in memory are
 * the address bytes in order, the network order the row fields hold.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace WpfApp.route
{
    /// <summary>
    /// Reads and adds IPv4 routes through the Windows IP Helper API (iphlpapi.dll). Addresses are
    /// held as uint in network byte order, as MIB_IPFORWARDROW keeps them.
    /// </summary>
    class RouteTableManager
    {
        /// <summary>
        /// Sequential layout of fourteen 4-byte fields, 56 bytes, matching the native row, so
        /// PtrToStructure and the by-ref create call see the same offsets; reordering or retyping a
        /// field would misread every row.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARDROW
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public int dwForwardMetric1;
            public int dwForwardMetric2;
            public int dwForwardMetric3;
            public int dwForwardMetric4;
            public int dwForwardMetric5;
        }

        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const uint MIB_IPROUTE_TYPE_INDIRECT = 4;
        private const uint MIB_IPPROTO_NETMGMT = 3;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        public static void GetIpForwardTable(out IPForwardRow[] rows)
        {
            int size = 0;
            // With no buffer the call only reports the needed byte count through size; any result
            // other than ERROR_INSUFFICIENT_BUFFER is thrown.
            int result = GetIpForwardTable(IntPtr.Zero, ref size, true);
            if (result != ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception(result);
            }
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Passing true asks the API to return the rows sorted.
                result = GetIpForwardTable(buffer, ref size, true);
                if (result != 0)
                {
                    throw new Win32Exception(result);
                }
                // MIB_IPFORWARDTABLE: a DWORD count, then the rows.
                int count = Marshal.ReadInt32(buffer);
                int rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARDROW));
                rows = new IPForwardRow[count];
                for (int i = 0; i < count; i++)
                {
                    // Row i starts after the 4-byte count: with 56-byte rows, row 2 begins at
                    // buffer + 4 + 2 * 56 = buffer + 116.
                    MIB_IPFORWARDROW row = (MIB_IPFORWARDROW)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + 4 + i * rowSize), typeof(MIB_IPFORWARDROW));
                    // Only the first metric is kept; the policy, type, protocol, age and other
                    // metrics of each row are dropped.
                    rows[i] = new IPForwardRow
                    {
                        Dest = UintToIp(row.dwForwardDest),
                        Mask = UintToIp(row.dwForwardMask),
                        NextHop = UintToIp(row.dwForwardNextHop),
                        IfIndex = row.dwForwardIfIndex,
                        Metric = row.dwForwardMetric1
                    };
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static void CreateIpForwardEntry(IPAddress dest, IPAddress mask, IPAddress nextHop, uint ifIndex, int metric)
        {
            // Type indirect marks a route through a next-hop gateway and protocol netmgmt a route
            // added by management rather than learned; metrics 2 to 5 are set to -1, which the API
            // reads as unused.
            MIB_IPFORWARDROW row = new MIB_IPFORWARDROW
            {
                dwForwardDest = IpToUint(dest),
                dwForwardMask = IpToUint(mask),
                dwForwardNextHop = IpToUint(nextHop),
                dwForwardIfIndex = ifIndex,
                dwForwardType = MIB_IPROUTE_TYPE_INDIRECT,
                dwForwardProto = MIB_IPPROTO_NETMGMT,
                dwForwardMetric1 = metric,
                dwForwardMetric2 = -1,
                dwForwardMetric3 = -1,
                dwForwardMetric4 = -1,
                dwForwardMetric5 = -1
            };
            int result = CreateIpForwardEntry(ref row);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        public static uint IpToUint(IPAddress ip)
        {
            return BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
        }

        public static IPAddress UintToIp(uint ip)
        {
            return new IPAddress(BitConverter.GetBytes(ip));
        }

        public static uint IPToInt(string ip)
        {
            // Surrounding whitespace is trimmed first; IPAddress.Parse throws FormatException on
            // text that is not an address.
            return IpToUint(IPAddress.Parse(ip.Trim()));
        }
    }
}
