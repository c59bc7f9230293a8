/*
 * Wraps Newtonsoft.Json for three jobs: reading and rewriting single keys of a route.json file,
 * converting between strings and JObject, and pulling typed values out of a JObject. The typed
 * getters do not throw for a missing key or a bad value. They return null, 0 or false instead, so
 * callers cannot tell an absent key from a stored zero or false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;


namespace WpfApp.utils
{
    class JsonUtils
    {
        //读取json文件
        public static string Readjson(string key)
        {

            // The path is relative to the working directory; a missing file throws to the caller,
            // and so does a key that is not present, since o[key] is then null.
            using (StreamReader file = File.OpenText(@"../../data/route.json"))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                var o = (JObject)JToken.ReadFrom(reader);
                return o[key].ToString();
            }


        }
        //写入json文件
        public static string Writejson(string key, object value)
        {
            try
            {
                // The whole file is read, one key is replaced or added, and the whole file is
                // written back indented.
                dynamic jsonData = JsonConvert.DeserializeObject(File.ReadAllText(@"../../data/route.json"));
                jsonData[key] = value;
                string output = JsonConvert.SerializeObject(jsonData, Formatting.Indented);
                File.WriteAllText(@"../../data/route.json", output);
                // "1" on success, "0" when the file could not be read, changed or written.
                return "1";
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
            }
            return "0";
        }

        public static JObject read(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json);

        }
        public static String write(object obj)
        {
            return JsonConvert.SerializeObject(obj);

        }




        public static Dictionary<String, Object> toDict(Object jobj)
        {
            return (jobj as JObject)?.ToObject<Dictionary<String, Object>>();

        }
        public static List<Object> toList(Object jobj)
        {
            return (jobj as JArray)?.ToObject<List<Object>>();
        }
        public static JObject getObj(JObject jobj,String name)
        {
            // Null is returned for a null object, an absent key or a value of another type, e.g. a
            // string where an object was expected.
            if (jobj != null && jobj.ContainsKey(name))
            {
                object o = jobj.GetValue(name);
                if (o is JObject)
                {
                    return (JObject)o;
                }
            }
            return null;
        }
        public static JArray getArray(JObject jobj, String name)
        {
            if (jobj != null && jobj.ContainsKey(name))
            {
                object o = jobj.GetValue(name);
                if (o is JArray)
                {
                    return (JArray)o;
                }
            }
            return null;
        }
        public static String getString(JObject jobj,String name)
        {
            if (jobj != null && jobj.ContainsKey(name))
            {
                object o=jobj.GetValue(name);
                // Any token type is turned into text, so a number 5 comes back as "5".
                return o.ToString();
            }
            return null;
        }

        public static int getInt(JObject jobj, String name)
        {
            if (jobj != null && jobj.ContainsKey(name))
            {
                try
                {
                    object o = jobj.GetValue(name);
                    // Parsing goes through the token's text: "12" gives 12, while "1.5" or a value
                    // past int range throws and falls back to 0.
                    return Convert.ToInt32(o.ToString());
                }catch(Exception e)
                {

                }
            }
            return 0;
        }

        public static long getLong(JObject jobj, String name)
        {
            if (jobj != null && jobj.ContainsKey(name))
            {
                try
                {
                    object o = jobj.GetValue(name);
                    return Convert.ToInt64(o.ToString());
                }
                catch (Exception e)
                {

                }
            }
            return 0L;
        }

        public static double getDouble(JObject jobj, String name)
        {
            if (jobj != null && jobj.ContainsKey(name))
            {
                try
                {
                    object o = jobj.GetValue(name);
                    return Convert.ToDouble(o.ToString());
                }
                catch (Exception e)
                {

                }
            }
            return 0;
        }

        public static bool getBool(JObject jobj, String name)
        {
            if (jobj != null && jobj.ContainsKey(name))
            {
                try
                {
                    object o = jobj.GetValue(name);
                    // JSON true prints as "True", which Convert.ToBoolean accepts; 1 or "yes"
                    // throws and gives false.
                    return Convert.ToBoolean(o.ToString());
                }
                catch (Exception e)
                {

                }
            }
            return false;
        }



    }
}
