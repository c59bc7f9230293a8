/*
 * Holds one release record read from JSON: version is an integer, and the name, download url and
 * description are text.
 */
using System;
using Newtonsoft.Json.Linq;
using WpfApp.utils;

namespace WpfApp.model
{
    class Version
    {
        public Version(JObject jo)
        {
            platform = JsonUtils.getString(jo, "platform");
            version = JsonUtils.getInt(jo, "version");
            versionName = JsonUtils.getString(jo, "versionName");
            url = JsonUtils.getString(jo, "url");
            desc = JsonUtils.getString(jo, "desc");
        }
        public string platform { get; set; }
        public int version { get; set; }
        public string versionName { get; set; }
        public string url { get; set; }
        public string desc { get; set; }
    }
}
