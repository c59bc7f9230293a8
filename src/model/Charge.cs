/*
 * Holds the order number, payment URL, an extra parameter and a type, all read as strings from a
 * charge response; the recharge page passes it to the QR code dialog.
 */
using Newtonsoft.Json.Linq;
using WpfApp.utils;

namespace WpfApp.model
{
    public class Charge
    {
        public string orderNo { get; set; }
        public string payUrl { get; set; }
        public string param1 { get; set; }
        public string type { get; set; }
        

        public Charge(JObject jo)
        {
            this.orderNo = JsonUtils.getString(jo, "orderNo");
            this.payUrl = JsonUtils.getString(jo, "payUrl");
            this.param1 = JsonUtils.getString(jo, "param1");
            this.type = JsonUtils.getString(jo, "type");
        }


    }
}
