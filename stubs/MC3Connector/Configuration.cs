// Replacement for the MC3 connector SDK (not served here): the connector's configuration, read
// from the config server named by the host program.
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace MC3.MCConnector.Common.Configuration
{
    public sealed class ConfigManager
    {
        public static ConfigManager Instance { get; } = new ConfigManager();

        private string _configServerUrl;
        private string _host;
        private string _version;

        public string AuthUrl { get; private set; }

        public string MC3ApiUrl { get; private set; }

        public void Initialize(string configServerUrl, string host, string version)
        {
            _configServerUrl = configServerUrl;
            _host = host;
            _version = version;
        }

        /// <summary>
        /// Reads AuthUrl and MC3ApiUrl for this host and version; false when the server does not answer.
        /// </summary>
        public bool FetchConfiguration()
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                {
                    var url = _configServerUrl + (_configServerUrl.Contains("?") ? "&" : "?")
                        + "host=" + Uri.EscapeDataString(_host) + "&version=" + Uri.EscapeDataString(_version);
                    var response = client.GetAsync(url).Result;
                    if (!response.IsSuccessStatusCode) return false;
                    var config = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                    AuthUrl = (string)config["authUrl"];
                    MC3ApiUrl = (string)config["mc3ApiUrl"];
                    return AuthUrl != null && MC3ApiUrl != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
