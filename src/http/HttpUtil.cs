/*
 * Sends API requests to a list of roots in order and returns the first reply that parses as JSON.
 * A root that fails with a network error, error status, timeout or non-JSON body is logged, and
 * the next root is tried. When every root fails, a SkyException with ERROR_NETWORK is thrown.
 * ApiGetAsync runs the blocking ApiGet on a separately started task so UI callers can await it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using WpfApp.model;
using WpfApp.utils;

namespace WpfApp.http
{
    class HttpUtil
    {
        //在这添加新增的问题与反馈url
        // The appSettings key "apiRoot", when present, replaces the list with its one root.
        public static string[] apiRoot = ConfiguredApiRoot() ?? new string[]
        {
            "http://www.mirror-a.example",
            "http://www.mirror-b.example",
            "https://www.mirror-c.example",
            "http://www.mirror-d.example"
        };
        /// <summary>
        /// Static fields initialize in textual order, so apiRoot is already set here and these URLs
        /// use its first root.
        /// </summary>
        public static string FaqUrl = apiRoot[0]+new FeedUrl("/api/faq.html").url();
        //在这添加公告页面
        public static string Gonggao = apiRoot[0] + new FeedUrl("/api/notice.html").url();

        /// <summary>
        /// One client is shared by all POST calls.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private static string[] ConfiguredApiRoot()
        {
            string root = ConfigurationManager.AppSettings["apiRoot"];
            return StringUtil.isNotBlank(root) ? new string[] { root.Trim().TrimEnd('/') } : null;
        }

        public static async Task<string> ApiPostAsync(FeedUrl feedUrl)
        {
            LogUtil.Log("ApiPostAsync:" + feedUrl.path);
            foreach (var root in apiRoot)
            {
                try
                {
                    // Built inside the loop, so each root is sent a fresh body.
                    StringContent content = new StringContent(feedUrl.getPostData(), Encoding.UTF8, "application/x-www-form-urlencoded");
                    HttpResponseMessage response = await client.PostAsync(root + feedUrl.path, content);
                    string rst = await response.Content.ReadAsStringAsync();
                    // Only the body is checked, so any reply that parses as JSON is returned.
                    ValidateJSON(rst);
                    return rst;
                }
                catch (Exception ex)
                {
                    LogUtil.Log("ApiPostAsync Error:" + ex.Message);
                    continue;
                }
            }
            throw new SkyException(ConnState.ERROR_NETWORK, "网络异常,请稍后再试");
        }
        /// <summary>
        /// GET请求，依次尝试各个接口地址
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns></returns>
        public static string ApiGet(string url)
        {
            string rst;
            foreach (string root in apiRoot)
            {
                try
                {
                    string apiUrl = root + url;

                    Console.WriteLine("加载URL:" + apiUrl);
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiUrl);
                    httpWebRequest.Method = "GET";
                    httpWebRequest.ContentType = "application/json";
                    // 5000 ms per attempt; with four unreachable roots that adds up to about 20
                    // seconds before the exception.
                    httpWebRequest.Timeout = 5000;

                    using HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                    Stream responseStream = response.GetResponseStream();//get返回数据流
                    StreamReader sr = new StreamReader(responseStream, Encoding.UTF8);
                    rst = sr.ReadToEnd(); //读取数据并赋值
                    sr.Close();
                    responseStream.Close();
                    ValidateJSON(rst);
                    return rst;
                }
                catch (Exception ex)
                {
                    // An error status comes as a WebException that holds the response open.
                    (ex as WebException)?.Response?.Close();
                    LogUtil.Log("Get错误:" + ex.Message);
                    continue;
                }
            }
            throw new SkyException(ConnState.ERROR_NETWORK, "网络异常,请稍后再试");
        }
        /// <summary>
        /// 异步Api
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static async Task<string> ApiGetAsync(string url)
        {
            // Frees the caller's thread while ApiGet blocks; exceptions from ApiGet come out at
            // the await.
            Task<string> task = new Task<string>(() =>
            {
                return ApiGet(url);
            });
            task.Start();
            return await task;
        }



        public static bool TEST_MODE = false;
        /// <summary>
        /// 校验json数据
        /// </summary>
        /// <param name="s"></param>
        public static void ValidateJSON(string s)
        {
            // Any JSON token passes, including a bare number or string. Only a parse failure
            // becomes a SkyException with ERROR_OTHER, which the loops above treat as a failed
            // root.
            try
            {
                // Parse the string to check if it is a valid JSON
                JToken.Parse(s);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                throw new SkyException(ConnState.ERROR_OTHER, "Json数据不正确");
            }
        }
    }
}
