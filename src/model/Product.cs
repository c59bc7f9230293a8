/*
 * Holds one purchasable product read from a JSON object.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using WpfApp.utils;

namespace WpfApp.model
{
    public class Product
    {
        public Product(JObject jo)
        {
            id = JsonUtils.getString(jo, "id");
            name = JsonUtils.getString(jo, "name");
            priceOld = JsonUtils.getString(jo, "priceOld");
            priceNew = JsonUtils.getString(jo, "priceNew");
            // price is parsed as a number, while priceOld and priceNew stay as the text received.
            price = JsonUtils.getDouble(jo, "price");
            desc = JsonUtils.getString(jo, "desc");
            alias = JsonUtils.getString(jo, "alias");
            platform = JsonUtils.getString(jo, "platform");
        }
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// day and paymentConfigs are not read by the constructor: day stays 0 and paymentConfigs
        /// stays null until set elsewhere.
        /// </summary>
        public int day { get; set; }
        public string priceOld { get; set; }
        public string priceNew { get; set; }
        public double price { get; set; }
        public string desc { get; set; }
        public string alias { get; set; }
        public string platform { get; set; }
        public List<PaymentConfig> paymentConfigs { get; set; }

    }

    
}
