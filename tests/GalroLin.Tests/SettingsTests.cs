/*
 * Writes appsettings.json into the app-data Data folder, then clears SimsAppSettings' private
 * static _instance so that Instance loads this file. The tests check what loading keeps and what
 * Save writes back. The first test saves a proxy with an encrypted password and reads it back
 * through GetProxy; the second loads a file in the older single-connection layout.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// The connection settings: appsettings.json is loaded, its incomplete schools dropped,
    /// and what the dialog changes is saved back, the proxy password encrypted, so the next start
    /// connects through the same proxy.
    /// </summary>
    [Collection("Common")]
    public class SettingsTests
    {
        [Fact]
        public void SettingsLoadKeepOnlyCompleteSchoolsAndSaveTheProxyPasswordEncrypted()
        {
            string settingsFile = WindowHelpers.GetAppDataRoamingPath("Data", "appsettings.json");
            File.WriteAllText(settingsFile, @"{
  ""sims_directory"": ""C:\\SIMS"",
  ""school_settings"": [
    { ""id"": ""a"", ""name"": ""North School"", ""url"": ""http://127.0.0.1:5000/"", ""is_active"": true,
      ""sims_connection"": { ""server"": ""srv"", ""database"": ""db"", ""username"": ""sa"", ""password"": ""p"", ""is_trusted"": true } },
    { ""id"": ""b"", ""name"": ""No Url School"",
      ""sims_connection"": { ""server"": ""srv"", ""database"": ""db"", ""is_trusted"": true } }
  ]
}");

            // The settings load once per run; forget an earlier test's copy so this file is the one read.
            typeof(SimsAppSettings).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            // School a has a url and school b has none, so loading drops b and the saved file
            // holds a single school.
            SimsAppSettings settings = SimsAppSettings.Instance;
            // The password is encrypted before it is set, so the saved value differs from the
            // plain text while GetProxy(false) returns the plain one.
            settings.Proxy = new SimsAppSettings.ProxySetting { Host = "127.0.0.1", Port = "3128", Username = "proxy-user", Password = "proxy secret of the north school".Encrypt() };
            Assert.True(settings.Save());

            JObject saved = JObject.Parse(File.ReadAllText(settingsFile));
            var school = saved["school_settings"]!.Single();
            Assert.Equal("North School", (string)school["name"]);
            // The username loaded as sa is saved empty, sims_directory keeps its value, and no
            // is_staging key is written.
            Assert.Equal(string.Empty, (string)school["sims_connection"]!["username"]);
            Assert.Equal("C:\\SIMS", (string)saved["sims_directory"]);
            Assert.Null(saved["is_staging"]);
            Assert.NotEqual("proxy secret of the north school", (string)saved["proxy"]!["password"]);

            // Deserialising the saved text with JsonConvert, rather than going through Instance,
            // checks the file itself as the next start would read it.
            WebProxy proxy = JsonConvert.DeserializeObject<SimsAppSettings>(File.ReadAllText(settingsFile)).GetProxy(false);
            var credential = (NetworkCredential)proxy.Credentials;
            Assert.Equal("proxy-user", credential.UserName);
            Assert.Equal("proxy secret of the north school", credential.Password);
            Assert.Equal(3128, proxy.Address!.Port);
        }

        [Fact]
        public void AnOldSingleConnectionFileKeepsItsConnection()
        {
            File.WriteAllText(WindowHelpers.GetAppDataRoamingPath("Data", "appsettings.json"), @"{
  ""sims_connection"": { ""server"": ""srv"", ""database"": ""db"", ""username"": ""sa"", ""password"": ""p"" },
  ""ap_connection"": { ""api_url"": ""http://127.0.0.1:5000/"", ""username"": ""u"", ""password"": ""q"" }
}");

            // Cleared again so that Instance loads the old-layout file, which must yield one
            // school keeping the sims_connection server.
            typeof(SimsAppSettings).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

            var school = Assert.Single(SimsAppSettings.Instance.SchoolSettings);
            Assert.Equal("srv", school.SimsConnection.Server);
        }
    }
}
