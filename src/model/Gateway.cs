/*
 * Holds one gateway read from a backend JSON object; ConnState.IpPing overwrites pingTime with a
 * measured round trip.
 */
using Newtonsoft.Json.Linq;
using WpfApp.utils;

namespace WpfApp.model
{
    class Gateway
    {
        public Gateway(JObject jo)
        {
            ip = JsonUtils.getString(jo, "ip");
            location = JsonUtils.getString(jo, "location");
            cert = JsonUtils.getString(jo, "cert");
            port = JsonUtils.getString(jo, "port");

            // This placeholder stays for any gateway that never answers a ping.
            this.pingTime = 100000;
        }
        public string ip { get; set; }
        public string location { get; set; }
        public string cert { get; set; }
        public string port { get; set; }
        public long pingTime { get; set; }

    }
}
