/*
 * Builds the request for a backend API call: a path plus named parameters that url() turns into a
 * query string and getPostData() into a form body. The constructor adds four common parameters,
 * and add() chains further ones. Values are URL-encoded as UTF-8 and keys are not; every pair is
 * followed by '&', so the output ends with '&' whenever any parameter exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using WpfApp.utils;

namespace WpfApp.model
{
    class FeedUrl
    {
        public string path { get; set; }
        Dictionary<string, string> parameters;

        public FeedUrl(string path)
        {
            parameters = new Dictionary<string, string>();

            this.path = path;
            addCommon();
        }

        public FeedUrl add(string name, object val)
        {
            // A null value is stored as an empty string; adding a name a second time, including
            // one of the common names, throws because Dictionary.Add rejects duplicate keys.
            parameters.Add(name, val == null ? "" : val.ToString());
            return this;
        }



        /// <summary>
        /// For example, path "/a" with only platform=win gives "/a?platform=win&amp;".
        /// </summary>
        public string url()
        {
            StringBuilder sb = new StringBuilder(path);
            if (parameters.Count > 0)
            {
                sb.Append("?");
                foreach (KeyValuePair<string, string> kv in parameters)
                {
                    sb.Append(kv.Key);
                    sb.Append("=");
                    sb.Append(urlEncode(kv.Value));
                    sb.Append("&");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces the same pairs as url() without the path and '?'.
        /// </summary>
        public string getPostData()
        {
            var sb = new StringBuilder();

            if (parameters.Count > 0)
            {
                foreach (KeyValuePair<string, string> kv in parameters)
                {
                    sb.Append(kv.Key);
                    sb.Append("=");
                    sb.Append(urlEncode(kv.Value));
                    sb.Append("&");
                }
            }
            return sb.ToString();
        }

        public static String urlEncode(Object val)
        {
            // Null or blank values encode to an empty string; HttpUtility.UrlEncode turns spaces
            // into '+'.
            if (val == null || StringUtil.isBlank(val.ToString()))
            {
                return "";
            }
            try
            {
                return HttpUtility.UrlEncode(val.ToString(), Encoding.UTF8);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Already called by the constructor, so calling it again throws on the duplicate keys.
        /// </summary>
        public FeedUrl addCommon()
        {
            add("platform", "win");
            add("alias", "sky");
            add("channel", ConfigUtil.Channel);
            add("version", ConfigUtil.VersionNum);
            return this;
        }

        public Dictionary<string, string> getParameters()
        {
            return this.parameters;
        }

    }
}
