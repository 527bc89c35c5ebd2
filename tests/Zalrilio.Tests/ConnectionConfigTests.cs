/*
 * Tests of connection settings. V2RaySconfig's XML settings are read and written back.
 * ConfigV2RayJson places a loopback HTTP inbound, which LanProxyConfig.Prepare accepts. SysProxy's
 * three proxy modes are checked through the Windows registry under Mono, and that test returns
 * early on Windows.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Renmenia;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class ConnectionConfigTests
    {
        [Fact]
        public void ShippedSettingsAreReadAndTheProxyRangeWrittenBack()
        {
            // The shipped settings are copied to a temporary file, and WriteFile saves to that
            // copy, so the file beside the test binaries is left unchanged.
            string path = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "V2RaySConfig.xml"), path, true);
            var settings = new V2RaySconfig();
            settings.LoadFile(path);
            Assert.Equal("1081", settings.ReadPort());
            Assert.Equal("ALL", settings.ReadProxyRange());
            settings.WriteProxyRange("PAC");
            settings.WriteFile();
            // A fresh instance reads the file again, showing that PAC was saved and that the port
            // survived the write.
            var reread = new V2RaySconfig();
            reread.LoadFile(path);
            Assert.Equal("PAC", reread.ReadProxyRange());
            Assert.Equal("1081", reread.ReadPort());
        }

        // The server's config gets its HTTP inbound on the chosen loopback port (one is added when
        // missing), which the LAN sharing overlay then accepts as its template.
        [Theory]
        [InlineData(null, 1)]
        [InlineData(@"{""inbounds"":[{""port"":1080,""protocol"":""socks""},{""listen"":""0.0.0.0"",""port"":10809,""protocol"":""http""}],""outbounds"":[{""protocol"":""vmess""}]}", 2)]
        [InlineData(@"{""inbounds"":[{""port"":1080,""protocol"":""socks""}],""outbounds"":[{""protocol"":""vmess""}]}", 2)]
        public void SetsTheLocalHttpInboundPort(string server, int inboundCount)
        {
            var config = server == null ? new ConfigV2RayJson() : new ConfigV2RayJson(server);
            if (server == null) config.InitFromTemplate();
            string json = config.SetPortInMemory(23456);
            var inbounds = (JArray)JObject.Parse(json)["inbounds"];
            Assert.Equal(inboundCount, inbounds.Count);
            // Single requires exactly one HTTP inbound, so none may be added when one already
            // exists.
            JToken http = inbounds.Single(i => (string)i["protocol"] == "http");
            Assert.Equal(23456, (int)http["port"]);
            Assert.Equal("127.0.0.1", (string)http["listen"]);
            Assert.NotNull(LanProxyConfig.Prepare(json));
        }

        [Fact]
        public void SystemProxyModesReplaceEachOther()
        {
            // Only Mono's registry is used; on Windows this would change the user's real proxy.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            var proxy = new SysProxy();
            Apply(() => proxy.SetPacProxy("http://127.0.0.1:1081/"));
            // PAC mode turns the fixed proxy off and sets only the script URL.
            Assert.Equal(0, Setting("ProxyEnable"));
            Assert.Equal("http://127.0.0.1:1081/", Setting("AutoConfigURL"));
            Apply(() => proxy.SetAllProxy("127.0.0.1:1081"));
            Assert.Equal(1, Setting("ProxyEnable"));
            Assert.Equal("127.0.0.1:1081", Setting("ProxyServer"));
            // Switching to the all-traffic proxy must remove the PAC URL, so only one mode is
            // active.
            Assert.Null(Setting("AutoConfigURL"));
            Apply(() => proxy.RemoveProxy());
            Assert.Equal(0, Setting("ProxyEnable"));
        }

        // Mono has no WinINet, so the change notice that follows the registry writes fails.
        private static void Apply(Action change) { try { change(); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { } }

        /// <summary>
        /// Reads one value from the current user's Internet Settings key; a value that is absent
        /// reads as null.
        /// </summary>
        private static object Setting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                return key.GetValue(name);
        }
    }
}
