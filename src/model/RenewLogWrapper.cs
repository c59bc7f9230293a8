/*
 * Turns the vipRenewLogs JSON array into RenewLog objects, one for each element.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using WpfApp.utils;

namespace WpfApp.model
{
    class RenewLogWrapper
    {
        public RenewLogWrapper(JObject jo)
        {
            vipRenewLogs = new List<RenewLog>();
            JArray itemsJa = JsonUtils.getArray(jo, "vipRenewLogs");
            // A missing array leaves an empty list, so vipRenewLogs is never null after
            // construction; each element must be a JSON object.
            if (itemsJa != null)
            {
                foreach (JObject joitem in itemsJa)
                {
                    vipRenewLogs.Add(new RenewLog(joitem));
                }
            }

        }
        public List<RenewLog> vipRenewLogs { get; set; }
    }
}
