/*
 * Parses a JSON response envelope into a status code, a message and a typed payload. The payload
 * is built only when a data object is present, by choosing a constructor from the exact type of T.
 * Any exception while reading or building is swallowed and recorded as status -1 with a fixed
 * error message.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using WpfApp.utils;

namespace WpfApp.model
{
   internal class ApiResult<T>
    {
        public int status { get; set; }
        public string msg { get; set; }
        public T data { get; set; }

        public ApiResult(string json)
        {
            try
            {
                JObject jo = JsonUtils.read(json);

                status = JsonUtils.getInt(jo, "status");
                msg = JsonUtils.getString(jo, "msg");
                JObject dataJo = JsonUtils.getObj(jo, "data");
                // With no data object, data stays at the default of T, which is null for these
                // class types, while status and msg are still filled.
                if (dataJo != null)
                {
                    Type type = typeof(T);
                    // Exact type match; a T not listed here leaves data default.
                    if (type == typeof(AcquireWrapper))
                    {
                        data = (T)(object)new AcquireWrapper(dataJo);
                    }
                    else if (type == typeof(LocationWrapper))
                    {
                        data = (T)(object)new LocationWrapper(dataJo);
                    }
                    else if (type == typeof(User))
                    {
                        data = (T)(object)new User(dataJo);
                    }
                    else if (type == typeof(RouteTable))
                    {
                        data = (T)(object)new RouteTable(dataJo);
                    }
                    else if(type== typeof(List<Ticket>))
                {
                        // The ticket list is built by a static builder that takes the whole data
                        // object rather than an array.
                        data = (T)(object)Ticket.BuildTickets(dataJo);
                    }
                    else if (type == typeof(Charge))
                    {
                        data = (T)(object)new Charge(dataJo);
                    }
                    else if(type == typeof(RenewLogWrapper))
                    {
                        data = (T)(object)new RenewLogWrapper(dataJo);
                    }
                }

            }
            catch (Exception ex)
            {
                // data is assigned last inside the try, so a throw leaves it at its default; -1
                // also makes isSuccess return false.
                status = -1;
                msg = "json数据不正确";
            }

        }

        public bool isSuccess()
        {
            return status == 0;
        }
    }
}
