/*
 * Builds a gateway group from one JSON object: a target size, two template strings, and a nested
 * gateways array whose elements each become a Gateway in array order.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using WpfApp.utils;

namespace WpfApp.model
{
    class GatewayGroup
    {

        public GatewayGroup(JObject jo)
        {
            this.targetSize = JsonUtils.getInt(jo, "targetSize");
            this.configTemplate = JsonUtils.getString(jo, "configTemplate");
            this.configSmartTemplate = JsonUtils.getString(jo, "configSmartTemplate");
            // The list is created before the array is read, so gateways is empty rather than null
            // when the array is absent.
            this.gateways = new List<Gateway>();
            JArray ja = JsonUtils.getArray(jo, "gateways");
            if (ja != null)
            {
                foreach (JObject j2 in ja)
                {
                    this.gateways.Add(new Gateway(j2));
                }
            }
        }
        public int targetSize { get; set; }
        public string configTemplate { get; set; }
        public string configSmartTemplate { get; set; }
        public List<Gateway> gateways { get; set; }
    }
}
