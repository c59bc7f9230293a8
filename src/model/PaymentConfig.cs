/*
 * Holds one payment option read from a JSON object, with named constants for the known payMethod
 * codes.
 */
using Newtonsoft.Json.Linq;
using WpfApp.utils;

namespace WpfApp.model
{
    public class PaymentConfig
    {
        public PaymentConfig(JObject jo)
        {
            payMethod = JsonUtils.getString(jo, "payMethod");
            name = JsonUtils.getString(jo, "name");
            msg = JsonUtils.getString(jo, "msg");
            extra = JsonUtils.getString(jo, "extra");
        }
        public string payMethod { get; set; }
        public string name { get; set; }
        public string msg { get; set; }
        public string extra { get; set; }


        /// <summary>
        /// These codes are the values that payMethod can be compared against.
        /// </summary>
        public static string PAY_WX = "wx";
        public static string PAY_ALIPAY = "alipay";
        public static string PAY_PAYPAL = "pp";
    }
}
