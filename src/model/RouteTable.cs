/*
 * Holds one country's route data from a JSON object, with content kept as raw text and updateTime
 * as a number.
 */
using Newtonsoft.Json.Linq;
using WpfApp.utils;

namespace WpfApp.model
{
    class RouteTable
    {

        public RouteTable(JObject jo)
        {
            country = JsonUtils.getString(jo, "country");
            content = JsonUtils.getString(jo, "content");
            updateTime = JsonUtils.getLong(jo, "updateTime");
        }

        public string country { get; set; }
        public string content { get; set; }
        public long updateTime { get; set; }

    }
}
