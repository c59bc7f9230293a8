/*
 * Builds the client's configuration snapshot from one JSON object: page and support strings, the
 * route table update stamp, user, version, payment flags, and lists of locations, payment configs
 * and products. Every product is given the wrapper's own payment config list, and a creation time
 * is taken from the clock when the response gives none.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using WpfApp.utils;

namespace WpfApp.model
{
    internal class LocationWrapper
    {
        public string homePage { get; set; }

        public long routeTableLastUpdate { get; set; }

        public string support { get; set; }

        public string share { get; set; }
        public string notice { get; set; }
        public Version version { get; set; }
        public User user { get; set; }

        public List<Location> locations { get; set; }
        public List<Product> products { get; set; }
        public List<PaymentConfig> paymentConfigs { get; set; }
        public long createTime { get; set; }

        public int payFromAliPay { get; set; }

        public int payFromWx { get; set; }

        public LocationWrapper(JObject jo)
        {
            homePage = JsonUtils.getString(jo, "homePage");
            support = JsonUtils.getString(jo, "support");
            notice = JsonUtils.getString(jo, "notice");
            share = JsonUtils.getString(jo, "share");
            routeTableLastUpdate = JsonUtils.getLong(jo, "routeTableLastUpdate");
            user = new User(JsonUtils.getObj(jo, "user"));
            version = new Version(JsonUtils.getObj(jo, "version"));

            payFromAliPay = JsonUtils.getInt(jo, "payFromAliPay");
            payFromWx = JsonUtils.getInt(jo, "payFromWx");

            // The three lists exist before any parsing, so a missing array leaves an empty list,
            // not null.
            locations = new List<Location>();
            products = new List<Product>();
            paymentConfigs = new List<PaymentConfig>();

            JArray locationArray = JsonUtils.getArray(jo, "locations");
            if (locationArray != null)
            {
                foreach (JObject item in locationArray)
                {
                    locations.Add(new Location(item));
                }
            }

            HashSet<String> s = new HashSet<string>();
            JArray paymentConfArray = JsonUtils.getArray(jo, "paymentConfigs");
            if (paymentConfArray != null)
            {

                // Casting each token to JObject throws on a non-object entry; ApiResult catches
                // that and reports the whole response as failed.
                foreach (JToken item in paymentConfArray)
                {
                    PaymentConfig responseItem= new PaymentConfig((JObject)item);
                    paymentConfigs.Add(responseItem);
                    s.Add(responseItem.payMethod);
                }


            }

            JArray productArray = JsonUtils.getArray(jo, "products");
            if (productArray != null)
            {
                foreach (JToken item in productArray)
                {
                    Product product = new Product((JObject)item);
                    // This assigns a reference, so all products share one list instance; later
                    // changes to paymentConfigs show through every product.
                    product.paymentConfigs = this.paymentConfigs;
                    products.Add(product);

                }
            }

            createTime = JsonUtils.getLong(jo, "createTime");
            // A zero value is replaced by whole seconds since the Unix epoch in UTC; for example,
            // a clock one day past the epoch gives 86400.
            if (createTime == 0)
            {
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
                createTime = (long)t.TotalSeconds;
            }

        }

    }
}
