/*
 * Turns one JSON object into a record holding geo and smart DNS strings, the user, and two gateway
 * lists, one plain and one relay. Both lists are created before any parsing, so a missing array
 * leaves an empty list rather than null.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using WpfApp.utils;

namespace WpfApp.model
{
    internal class AcquireWrapper
    {
        public string geo{ get; set; }
        public string smartDns { get; set; }
        public User user { get; set; }
        public List<Gateway> gateways { get; set; }
        public List<Gateway> relayGateways { get; set; }

        public AcquireWrapper(JObject jo)
        {
            geo = JsonUtils.getString(jo, "geo");
            smartDns = JsonUtils.getString(jo, "smartDns");
            user = new User(JsonUtils.getObj(jo, "user"));

            gateways = new List<Gateway>();
            relayGateways = new List<Gateway>();


            JArray jsonArray = JsonUtils.getArray(jo, "gateways");
            if (jsonArray != null)
            {
                // The foreach casts every element to JObject, so a non-object entry throws; inside
                // ApiResult that makes the whole result a failure.
                foreach (JObject item in jsonArray)
                {


                    gateways.Add(new Gateway(item));

                }
            }

            JArray relayArray = JsonUtils.getArray(jo, "relayGateways");
            if (relayArray != null)
            {
                foreach (JObject item in relayArray)
                {
                    relayGateways.Add(new Gateway(item));
                }
            }


        }
    }
}
