// Replacement for the MC3 connector SDK (not served here): sign-in against the connector's
// authorisation service at AuthUrl, for a client id and its scopes.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace MC3.MCConnector.Common.Authentication
{
    public class ConnectorAuthClient
    {
        public ConnectorAuthClient(string clientId, string[] scopes)
        {
            ClientId = clientId;
            Scopes = scopes;
        }

        public string ClientId { get; }

        public string[] Scopes { get; }
    }

    public class ConnectorAuthSession
    {
        private readonly string _accessToken;

        internal ConnectorAuthSession(string accessToken) { _accessToken = accessToken; }

        public string GetAccessToken() => _accessToken;
    }

    public class ConnectorAuthManager
    {
        private readonly string _authUrl;
        private readonly ConnectorAuthClient _client;
        private ConnectorAuthSession _session;

        public ConnectorAuthManager(string authUrl, ConnectorAuthClient client)
        {
            _authUrl = authUrl.TrimEnd('/');
            _client = client;
        }

        public bool Login(out ConnectorAuthSession session)
        {
            session = null;
            try
            {
                using (var http = new HttpClient())
                {
                    var form = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "client_credentials",
                        ["client_id"] = _client.ClientId,
                        ["scope"] = string.Join(" ", _client.Scopes),
                    });
                    var response = http.PostAsync(_authUrl + "/token", form).Result;
                    if (!response.IsSuccessStatusCode) return false;
                    var token = (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["access_token"];
                    if (token == null) return false;
                    session = _session = new ConnectorAuthSession(token);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ends the signed-in session at the authorisation service.
        /// </summary>
        public bool Logout()
        {
            if (_session == null) return false;
            try
            {
                using (var http = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, _authUrl + "/logout");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.GetAccessToken());
                    return http.SendAsync(request).Result.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
