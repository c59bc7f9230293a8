/*
 * Holds one route's values: IP, mask, interface index and metric, plus a certificate and a time
 * that are set later through properties.
 */
using System;
using System.Net.NetworkInformation;

namespace WpfApp.utils
{
    class RouteRule
    {
        private string ip;
        private string cert;
        private long time;
        private uint index;
        private int metric;
        private int mask;

        /// <summary>
        /// The constructor takes the metric first and leaves Cert null and Time 0 until they are
        /// set.
        /// </summary>
        public RouteRule(int metric, string ip, uint index, int mask)
        {
            this.ip = ip;
            this.index = index;
            this.metric = metric;
            this.mask = mask;
        }

        public string Ip { get => ip; set => ip = value; }
        public string Cert { get => cert; set => cert = value; }
        public long Time { get => time; set => time = value; }
        public uint Index { get => index; set => index = value; }
        public int Metric { get => metric; set => metric = value; }
        public int Mask { get => mask; set => mask = value; }
    }
}
