/*
 * Holds one renewal record read from a JSON object: type and duration as integers, and cost and
 * createTime as text exactly as received.
 */
using Newtonsoft.Json.Linq;
using WpfApp.utils;

namespace WpfApp.model
{
    class RenewLog
    {
        public RenewLog(JObject jo)
        {
            type = JsonUtils.getInt(jo, "type");
            desc = JsonUtils.getString(jo, "desc");
            cost = JsonUtils.getString(jo, "cost");
            duration = JsonUtils.getInt(jo, "duration");
            createTime = JsonUtils.getString(jo, "createTime");
            orderId = JsonUtils.getString(jo, "orderId");
            paymentId = JsonUtils.getString(jo, "paymentId");
        }
        public int type { get; set; }
        public string desc { get; set; }
        public string cost { get; set; }
        public int duration { get; set; }
        public string createTime { get; set; }
        public string orderId { get; set; }
        public string paymentId { get; set; }


    }


}
