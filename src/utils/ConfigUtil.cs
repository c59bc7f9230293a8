/*
 * Keeps the client's settings and identity: version strings, the user name, token and imsi, a
 * cached location list, the smart-route switch, the selected location and the route table save
 * time. Values live in the exe's appSettings, and the user name, token and imsi are also written
 * to small text files under the system folder so they can be read back when the appSettings lack
 * them. The static constructor runs once before first use: it loads user info (config, then file),
 * generates a name when name or token is blank, loads or creates the imsi, then restores the
 * location cache. Every setter opens the exe configuration, replaces one key, saves and refreshes
 * appSettings so later reads see the new value.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using WpfApp.http;
using WpfApp.model;

namespace WpfApp.utils
{
    class ConfigUtil
    {
        public static string VersionName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static int VersionNum = 43;

        public static string VersionStr = "版本号: " + VersionName;

        public const string Channel = "win1";

        /// <summary>
        /// Set by SaveLocationCache, or by the static constructor from appSettings; null until one
        /// of them succeeds.
        /// </summary>
        public static LocationWrapper locationWrapper { get; set; }

        public static string Username { get; set; }

        public static string Token { get; set; }

        public static string Imsi { get; set; }

        private const string RouteConfigFileName = "./routeData.txt"; // base路由表文件名
        private const string UserInfoFileName = "SkyUserData.txt"; // 用户信息失效后的缓存位置
        private const string UserImsiFileName = "SkyUserImsi.txt"; // 用户imsi缓存文件名
        /// <summary>
        /// LoadUserInfo must run before the blank check. The imsi is read from its own file, not
        /// from appSettings, so it does not depend on the config holding it.
        /// </summary>
        static ConfigUtil()
        {
            LoadUserInfo();
            // Either value missing triggers a new name, but Token is left as loaded, possibly null
            // or blank.
            if (StringUtil.isBlank(Username) || StringUtil.isBlank(Token))
            {
                LogUtil.Log("无法从文件中读取用户id，生成用户");
                Username = User.generateUsernameFromSystem();
            }
            Imsi = GetUserImsiFromFile();
            // A missing or unreadable imsi file yields "", so a new imsi is generated and written
            // back for the next start.
            if (StringUtil.isBlank(Imsi))
            {
                Imsi = User.generateUniqueUserImsi();
                SaveUserImsiToFile(Imsi);
            }
            LoadLocationCacheFromSetting();
            
        }
        /// <summary>
        /// True only for a non-null wrapper with at least one location; an empty list counts as not
        /// cached.
        /// </summary>
        public static bool IsLocationCached()
        {
            return locationWrapper != null && locationWrapper.locations.Count > 0;
        }
        public static void SaveLocationCache(LocationWrapper locationWrapper)
        {
            // The in-memory copy is updated before persisting, so it holds the new wrapper even if
            // the save below fails and is only traced.
            ConfigUtil.locationWrapper = locationWrapper;
            try
            {

                string locationSerializedText = JsonUtils.write(locationWrapper);

                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Removing first makes the key hold only the new value after Add.
                configuration.AppSettings.Settings.Remove("locationWrapper");
                configuration.AppSettings.Settings.Add("locationWrapper", locationSerializedText);
                configuration.Save(ConfigurationSaveMode.Modified);

                // Without the refresh, ConfigurationManager.AppSettings keeps returning the value
                // it read earlier.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }

        }
        /// <summary>
        /// 从配置文件（设置）中恢复locationWrapper
        /// </summary>
        private static void LoadLocationCacheFromSetting()
        {
            string serializedLocationStatus = ConfigurationManager.AppSettings["locationWrapper"];
            // An absent or whitespace-only setting leaves locationWrapper null; a parse failure is
            // traced and also leaves it unchanged.
            if (StringUtil.isNotBlank(serializedLocationStatus))
            {
                try
                {
                    locationWrapper = new LocationWrapper(JsonUtils.read(serializedLocationStatus));
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.StackTrace);
                }
            }
        }
        public static bool IsSmartRouteOn()
        {
            string smartRoute = ConfigurationManager.AppSettings["acceleration"];
            // A missing key defaults to on and is written back, so the config holds an explicit
            // value from then on.
            if (StringUtil.isBlank(smartRoute))
            {
                
                smartRoute = "true";
                setSmartRouteOn(true);
            }
            // Convert.ToBoolean accepts "true" and "false" in any case; any other stored text
            // throws FormatException, which is not caught here.
            return Convert.ToBoolean(smartRoute);
        }

        public static void setSmartRouteOn(bool smartRouteOn)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove("acceleration");
            configuration.AppSettings.Settings.Add("acceleration", smartRouteOn ? "true" : "false");
            configuration.Save(ConfigurationSaveMode.Modified);

            ConfigurationManager.RefreshSection("appSettings");
        }

        public static void setLoctionSelected(string loctionSelected)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove("loctionSelected");
            configuration.AppSettings.Settings.Add("loctionSelected", loctionSelected);
            configuration.Save(ConfigurationSaveMode.Modified);

            ConfigurationManager.RefreshSection("appSettings");

        }

        /// <summary>
        /// Returns null when setLoctionSelected has never been called.
        /// </summary>
        public static string getLoctionSelected()
        {
            var loctionSelected = ConfigurationManager.AppSettings["loctionSelected"];
            return loctionSelected;
        }
        /// <summary>
        /// 直接从文件系统的缓存读取信息（为了实现卸载保存信息）
        /// </summary>
        private static void LoadUserInfoToConfigFromFile()
        {
            System.Diagnostics.Trace.WriteLine("Load user info to config file from file system");
            // Both reads return "" when their file is missing.
            string userInfo = GetUserInfoFromFile();
            string userImsi = GetUserImsiFromFile();

            // The file holds "name,token", e.g. "u1,t1" gives userName "u1" and token "t1"; a line
            // without a comma makes index 1 throw, and nothing in this method catches it.
            var userName = userInfo.Split(',')[0];
            var token = userInfo.Split(',')[1];

            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove("userName");
            configuration.AppSettings.Settings.Remove("token");
            configuration.AppSettings.Settings.Remove("userImsi");
            configuration.AppSettings.Settings.Add("userName", userName);
            configuration.AppSettings.Settings.Add("token", token);
            configuration.AppSettings.Settings.Add("userImsi", userImsi);
            configuration.Save(ConfigurationSaveMode.Modified);

            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// 清除用户的信息（记录和缓存）
        /// </summary>
        internal static void ClearBlockedUser()
        {
            try
            {
                // Removes the name, token and cached locations but not the imsi or route settings;
                // the static Username, Token and locationWrapper keep their values in memory.
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                configuration.AppSettings.Settings.Remove("userName");
                configuration.AppSettings.Settings.Remove("token");
                configuration.AppSettings.Settings.Remove("locationWrapper");
                configuration.Save(ConfigurationSaveMode.Modified);

                ConfigurationManager.RefreshSection("appSettings");

                // Deletes the file SaveUserInfoToFile writes; File.Delete does not throw when the
                // file is already gone.
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.System) + ConfigUtil.UserInfoFileName);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
        }
        /// <summary>
        /// 从配置文件读取用户信息，读取不到时从文件系统的缓存读取
        /// </summary>
        private static void LoadUserInfo()
        {
            // In test mode nothing is loaded, so the static constructor generates a fresh user
            // name.
            if (HttpUtil.TEST_MODE)
            {
                return;
            }

            try
            {
                Username = ConfigurationManager.AppSettings["userName"];
                Token = ConfigurationManager.AppSettings["token"];
                // The file is consulted only when the config lacks either value, and then both
                // values are taken from the file.
                if (StringUtil.isBlank(Username) || StringUtil.isBlank(Token))
                {
                    string userInfo = GetUserInfoFromFile();
                    if (StringUtil.isNotBlank(userInfo))
                    {
                        // For "u1,t1" splits is ["u1","t1"]; a line without a comma sets Username
                        // and then throws on splits[1], which the catch below traces, leaving
                        // Token as read from the config.
                        string[] splits = userInfo.Split(',');
                        Username = splits[0];
                        Token = splits[1];
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
        }
        public static long getRouteTableSaveTime()
        {
            // Convert.ToInt64 turns a missing key (null) into 0, and non-numeric text is caught
            // and also returns 0, so 0 means no usable time.
            string updateTimeString = ConfigurationManager.AppSettings["routeTableSaveTime"];
            try
            {
                return Convert.ToInt64(updateTimeString);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        public static void setRouteTableSaveTime(long updateTime)
        {

            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove("routeTableSaveTime");
            configuration.AppSettings.Settings.Add("routeTableSaveTime", updateTime.ToString());
            configuration.Save(ConfigurationSaveMode.Modified);

            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// 保存用户的信息，
        ///  游戏加速器会重启，不一定能保存卸载前最后的信息
        ///  有可能用户已经改名了，但是还处于未启动加速器状态
        ///  所以，每次都保存卸载前用户的文件系统，卸载时直接拿出来
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="token"> token</param>
        public static void SaveUserInfo(string username, string token)
        {
            // The statics are set before the test-mode check, so callers see the new values in
            // memory even when nothing is persisted.
            Username = username;
            Token = token;

            if (HttpUtil.TEST_MODE)
            {
                return;
            }
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove("userName");
            configuration.AppSettings.Settings.Remove("token");
            configuration.AppSettings.Settings.Add("userName", username);
            configuration.AppSettings.Settings.Add("token", token);
            configuration.Save(ConfigurationSaveMode.Modified);

            ConfigurationManager.RefreshSection("appSettings");

            // Also written to the file so LoadUserInfo can recover the pair when the appSettings
            // no longer have it.
            SaveUserInfoToFile(username, token);
        }

        /// <summary>
        /// 从文件系统中直接读取用户信息
        /// 卸载游戏加速器时保存用户信息
        /// </summary>
        private static string GetUserInfoFromFile()
        {

            // Same path expression as SaveUserInfoToFile, so reader and writer address one file.
            var fullName = Environment.GetFolderPath(Environment.SpecialFolder.System) + ConfigUtil.UserInfoFileName;
            LogUtil.Log("GetUserInfoFromFile, "+fullName.ToString());
            string line="";
            try
            {
                string readLine;
                //Pass the file path and file name to the StreamReader constructor
                using (StreamReader sr = new StreamReader(fullName))
                {
                    //Read the first line of text
                    //Continue to read until you reach end of file
                    while ((readLine = sr.ReadLine()) != null)
                    {
                        // Only the last line survives the loop; the writer stores a single line,
                        // so that line is the whole content.
                        line = readLine;
                    }
                    //close the file
                    sr.Close();
                }

            }
            catch (Exception e)
            {
                // Any failure, including a missing file, is only traced, and "" is returned, which
                // LoadUserInfo treats as blank.
                System.Diagnostics.Trace.WriteLine("The file could not be read:");
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
            return line;
        }
        /// <summary>
        /// 保存用户信息到文件
        /// </summary>
        /// <param name="username"> 用户名</param>
        /// <param name="token"> token</param>
        private static void SaveUserInfoToFile(string username, string token)
        {
            try
            {
                // A single "name,token" line with no newline, matching the split in LoadUserInfo.
                string data = username + "," + token;
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.System) ?? "";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // false means overwrite, so each save replaces the previous pair instead of
                // appending to it.
                StreamWriter sw = new StreamWriter(folder + UserInfoFileName, false);
                sw.Write(data);
                sw.Close();
                sw.Dispose();

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// 从文件系统中获取持久化的Imsi，游戏加速器可能被用户卸载
        /// </summary>
        private static string GetUserImsiFromFile()
        {

            // Same path expression as SaveUserImsiToFile.
            var fullName = Environment.GetFolderPath(Environment.SpecialFolder.System) + ConfigUtil.UserImsiFileName;

            string line = "";
            try
            {
                string readLine;
                //Pass the file path and file name to the StreamReader constructor
                using (StreamReader sr = new StreamReader(fullName))
                {
                    while ((readLine = sr.ReadLine()) != null)
                    {
                        // Keeps the last line read; the imsi is written as one line.
                        line = readLine;
                    }
                    sr.Close();
                }

            }
            catch (Exception e)
            {
                // Returns "" when the file cannot be read, which makes the static constructor
                // generate a new imsi.
                System.Diagnostics.Trace.WriteLine("The file could not be read:");
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
            return line;
        }
        /// <summary>
        /// 保存生成的User-Imsi
        /// </summary>
        /// <param name="userImsi"></param>
        private static void SaveUserImsiToFile(string userImsi)
        {
            // As in SaveUserInfoToFile a write failure is only traced, so it cannot reach the
            // static constructor; the imsi is then generated again on the next start.
            try
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.System) ?? "";
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                StreamWriter sw = new StreamWriter(dir + UserImsiFileName, false);
                sw.Write(userImsi);
                sw.Close();
                sw.Dispose();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
        }


        /// <summary>
        /// 读取路由表的源文件
        /// </summary>
        /// <returns></returns>
        public static List<String> ReadRouteConfigFile()
        {
            // The path is relative to the working directory; on a read failure the lines read so
            // far are returned, and a missing file gives an empty list.
            List<String> routeList = new List<string>();
            try
            {
                string route;
                //Pass the file path and file name to the StreamReader constructor
                using (StreamReader sr = new StreamReader(RouteConfigFileName))
                {
                    //Read the first line of text
                    //Continue to read until you reach end of file
                    while ((route = sr.ReadLine()) != null)
                    {
                        // Empty and whitespace-only lines are skipped; other lines are added
                        // untrimmed.
                        if(StringUtil.isNotBlank(route))
                        routeList.Add(route);
                    }
                }


            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
            return routeList;
        }
    }
}
