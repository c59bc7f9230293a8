/*
 * Maps one JSON object to a location record with its location, country and name strings, as listed
 * by the location wrapper.
 */
using Newtonsoft.Json.Linq;
using WpfApp.utils;

namespace WpfApp.model
{
    internal class Location
    {
        public string location { get; set; }
        public string country { get; set; }

        public string name { get; set; }

        public Location(JObject jo)
        {
            location = JsonUtils.getString(jo, "location");
            country = JsonUtils.getString(jo, "country");
            name = JsonUtils.getString(jo, "name");
        }
    }
}
