/*
 * Holds one support-ticket message parsed from JSON, with its time turned into a local time string
 * and the sender label and color worked out from fromUser. BuildTickets turns the "tickets" array
 * into a list of these.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using WpfApp.utils;

namespace WpfApp.model
{
    public class Ticket
    {
        public int id { get; set; }
        public string content { get; set; }
        public string createdTime { get; set; }
        public bool fromUser { get; set; }
        public string fromUserStr { get; set; }
        public string showColor { get; set; }
        //"createTimeMills":1548343492102
        public Ticket(JObject jo)
        {
            id = JsonUtils.getInt(jo, "id");
            content = JsonUtils.getString(jo, "content");
            // The Unix epoch is first moved into local time, so adding the elapsed span gives a
            // local timestamp.
            var stime = TimeZone.CurrentTimeZone.ToLocalTime(new
                DateTime(1970, 1, 1));
            // Appending "0000" multiplies the milliseconds by 10000 to get 100 ns ticks; for
            // example, 1500 ms becomes 15000000 ticks, or 1.5 s.
            var toNow = new TimeSpan(long.Parse(jo.GetValue("createTimeMills").ToString() + "0000"));
            createdTime = stime.Add(toNow).ToString("yyyy-MM-dd HH:mm:ss");
            fromUser = JsonUtils.getBool(jo, "fromUser");
            // Messages from the user get black text, and all others get orange text with the
            // service label.
            if (this.fromUser)
            {
                fromUserStr = "我:";
                showColor = "#000";

            }
            else
            {
                fromUserStr = "Raptor加速器:";
                showColor = "#f08300";

            }

        }

        /// <summary>
        /// Each child of "tickets" must be a JSON object; an empty array gives an empty list.
        /// </summary>
        public static List<Ticket> BuildTickets(JObject jo)
        {
            List<Ticket> tickets = new List<Ticket>();
            var jtickets = jo.GetValue("tickets").Children();
            foreach (JObject t in jtickets)
            {
                tickets.Add(new Ticket(t));
            }
            return tickets;
        }

    }

}
