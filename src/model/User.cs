/*
 * Holds the account returned by the backend and helpers that make the local identity values.
 * createTime records when the object was built, so isVipExpired counts pcVipTimeLeft seconds from
 * that moment. hashSecret derives a repeatable secret from username and device name.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Text;
using WpfApp.utils;

namespace WpfApp.model
{
    class User
    {
        public User(JObject jo)
        {
            username = JsonUtils.getString(jo, "username");
            token = JsonUtils.getString(jo, "token");
            status = JsonUtils.getInt(jo, "status");
            pcVipEndTimeStr = JsonUtils.getString(jo, "pcVipEndTimeStr");
            pcVipTimeLeft = JsonUtils.getLong(jo, "pcVipTimeLeft");
            channel = JsonUtils.getString(jo, "channel");
            alias = JsonUtils.getString(jo, "alias");

            // The remaining VIP time is relative to when this object is built, so the construction
            // time serves as its base.
            createTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static string generateUsernameFromSystem()
        {
            // Makes a new random name each call: a fixed prefix, 32 hex digits without dashes, and
            // a fixed suffix.
            return "sky_" + Guid.NewGuid().ToString("N") + "_win";
        }

        /// <summary>
        /// The same username and device name always give the same 32-character lowercase hex MD5
        /// digest of their concatenation.
        /// </summary>
        public static string hashSecret(String username, String deviceName)
        {
            String password = username + deviceName;
            byte[] pdata = Encoding.UTF8.GetBytes(password);
            MD5 md5 = MD5.Create();
            var ret = String.Empty;
            var hash = md5.ComputeHash(pdata);
            for (int i = 0; i < hash.Length; i++)
            {
                ret += hash[i].ToString("x2");
            }
            return ret;
        }

        public static string generateUniqueUserImsi()
        {
            return Guid.NewGuid().ToString("N");
        }
        public string username { get; set; }
        public string token { get; set; }
        public int status { get; set; }
        public string pcVipEndTimeStr { get; set; }
        public long pcVipTimeLeft { get; set; }
        public string channel { get; set; }
        public string alias { get; set; }

        public long createTime { get; set; }

        internal bool isVipExpired()
        {
            // Expired once now passes creation time plus time left; for example, created at 1000
            // with 3600 left, it reads expired from 4601 on.
            return (createTime + this.pcVipTimeLeft) < (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

        }

        internal bool isBlocked()
        {
            // Only status 1 counts as blocked.
            return status == 1;
        }
    }
}
