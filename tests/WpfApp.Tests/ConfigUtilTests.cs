/*
 * xUnit tests of ConfigUtil's persisted settings, read and written through the test host's own exe
 * configuration file: the location cache saved from a parsed locations response and reloaded as on
 * a fresh start, the smart-route flag and its default, the selected location, the generated imsi
 * and the route JSON writer when storage fails. RemoveSetting edits that file and refreshes the
 * cached appSettings section so the next read sees the change. The tests share ConfigUtil's static
 * state and one config file, so those that need a setting to be absent remove it first.
 */
using System.Configuration;
using System.Linq;
using System.Reflection;
using WpfApp.model;
using WpfApp.utils;
using Xunit;

namespace WpfApp.Tests
{
    public class ConfigUtilTests
    {
        /// <summary>
        /// One response with two locations, one product and two payment configs; the test expects
        /// each field to survive the save and reload, and the top-level paymentConfigs to appear on
        /// the product.
        /// </summary>
        private const string LocationsJson = @"{
            ""homePage"": ""http://127.0.0.1:5080/"", ""notice"": ""公告"", ""routeTableLastUpdate"": 1700000000,
            ""version"": {""platform"": ""win"", ""version"": 44, ""versionName"": ""1.4.4"", ""url"": ""http://127.0.0.1/d"", ""desc"": ""新版本""},
            ""paymentConfigs"": [{""payMethod"": ""wx"", ""name"": ""微信""}, {""payMethod"": ""pp"", ""name"": ""PayPal""}],
            ""products"": [{""id"": ""p30"", ""name"": ""月卡"", ""priceNew"": ""30"", ""price"": 30.0}],
            ""locations"": [{""location"": ""jp1"", ""country"": ""jp"", ""name"": ""日本""}, {""location"": ""us1"", ""country"": ""us"", ""name"": ""美国""}],
            ""user"": {""username"": ""u1"", ""token"": ""t1"", ""pcVipTimeLeft"": 3600},
            ""createTime"": 1700000100 }";

        private static void RemoveSetting(string key)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove(key);
            // Modified mode writes only the changed sections; RefreshSection drops the cached
            // appSettings so ConfigurationManager.AppSettings reads the file again.
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        [Fact]
        public void LocationCacheReadsBackOnTheNextStart()
        {
            ConfigUtil.SaveLocationCache(new LocationWrapper(JsonUtils.read(LocationsJson)));
            // Clearing the in-memory wrapper makes the assertions below see only what the reload
            // rebuilt from the stored setting.
            ConfigUtil.locationWrapper = null;

            // What the static constructor does on the next start.
            typeof(ConfigUtil).GetMethod("LoadLocationCacheFromSetting", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            LocationWrapper cached = ConfigUtil.locationWrapper;
            Assert.True(ConfigUtil.IsLocationCached());
            Assert.Equal(new[] { "jp1", "us1" }, cached.locations.Select(l => l.location));
            Assert.Equal("日本", cached.locations[0].name);
            Product product = Assert.Single(cached.products);
            Assert.Equal(("p30", "月卡", "30"), (product.id, product.name, product.priceNew));
            Assert.Equal(new[] { "wx", "pp" }, product.paymentConfigs.Select(p => p.payMethod));
            Assert.Equal((44, "1.4.4"), (cached.version.version, cached.version.versionName));
            Assert.Equal(1700000000L, cached.routeTableLastUpdate);
            Assert.Equal(1700000100L, cached.createTime);
            Assert.Equal(3600L, cached.user.pcVipTimeLeft);
        }

        [Fact]
        public void FirstStartThatCannotStoreTheImsiStillHasOne()
        {
            // TestSetup removed the stored imsi, and the empty system folder here cannot be created.
            Assert.True(StringUtil.isNotBlank(ConfigUtil.Imsi));
        }

        [Fact]
        public void RouteJsonWriteFailureIsNotReportedAsSaved()
        {
            // A route JSON write that cannot be stored must answer "0", not a saved result.
            Assert.Equal("0", JsonUtils.Writejson("country", "cn"));
        }

        [Fact]
        public void EmptyLocationListIsNotCached()
        {
            ConfigUtil.SaveLocationCache(new LocationWrapper(JsonUtils.read(@"{""locations"": []}")));
            // Saving a response whose locations array is empty must leave the cache reported as
            // absent.
            Assert.False(ConfigUtil.IsLocationCached());
        }

        [Fact]
        public void SmartRouteDefaultsOnAndFollowsItsSetter()
        {
            RemoveSetting("acceleration");
            Assert.True(ConfigUtil.IsSmartRouteOn());
            // With no stored value, the read both answers true and writes "true" into appSettings.
            Assert.Equal("true", ConfigurationManager.AppSettings["acceleration"]);

            ConfigUtil.setSmartRouteOn(false);
            Assert.False(ConfigUtil.IsSmartRouteOn());
            ConfigUtil.setSmartRouteOn(true);
            Assert.True(ConfigUtil.IsSmartRouteOn());
        }

        [Fact]
        public void SelectedLocationIsKept()
        {
            // loctionSelected is the stored key as spelled; with it removed the getter gives null,
            // and after the setter it returns the saved value.
            RemoveSetting("loctionSelected");
            Assert.Null(ConfigUtil.getLoctionSelected());
            ConfigUtil.setLoctionSelected("us1");
            Assert.Equal("us1", ConfigUtil.getLoctionSelected());
        }
    }
}
