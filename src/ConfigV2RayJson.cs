using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renmenia
{
    /// <summary>
    /// The core's configuration held in memory: the server's config after a connect, or the
    /// template (a local HTTP inbound and a direct outbound) before one.
    /// </summary>
    public class ConfigV2RayJson
    {
        private const string Template = @"{""log"":{""loglevel"":""warning""},""inbounds"":[{""listen"":""127.0.0.1"",""port"":1081,""protocol"":""http""}],""outbounds"":[{""protocol"":""freedom"",""tag"":""direct""}]}";
        private JObject config;

        public ConfigV2RayJson() { }

        internal ConfigV2RayJson(string json) { config = JObject.Parse(json); }

        public void InitFromTemplate() { config = JObject.Parse(Template); }

        /// <summary>
        /// The system proxy and the LAN sharing overlay both need an HTTP inbound on loopback, so one
        /// is added when the config has none.
        /// </summary>
        public string SetPortInMemory(int port)
        {
            if (!(config["inbounds"] is JArray inbounds)) config["inbounds"] = inbounds = new JArray();
            JObject http = inbounds.OfType<JObject>().FirstOrDefault(i => (string)i["protocol"] == "http");
            if (http == null) inbounds.Insert(0, http = new JObject { ["protocol"] = "http" });
            http["listen"] = "127.0.0.1";
            http["port"] = port;
            return config.ToString(Formatting.None);
        }
    }
}
