/*
 * Wraps a shared HttpClient to send requests that ask for JSON, optionally with a bearer token
 * and, on POST, a form-encoded body, and turns the replies into small envelope objects. Both send
 * paths build a fresh request inside a retry helper that re-runs the whole send on
 * HttpRequestException, then read the body as a string. SendAsync always returns a Response and
 * substitutes an error envelope for non-JSON bodies. SendTokensAsync returns an error envelope for
 * non-success statuses and throws when a successful body is not valid JSON.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace LMS_framework
{
    /// <summary>
    /// Typed API client for talking to Licence Management Server endpoints and Keycloak.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Supplied by the caller and never disposed here, so its lifetime, timeout and default
        /// headers belong to whoever created it.
        /// </summary>
        private readonly HttpClient _httpClient;
        public ApiClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Response payload from LMS endpoints.
        /// </summary>
        public class Response
        {
            [JsonProperty("status")]
            public string Status { get; set; } = string.Empty;

            /// <summary>
            /// JsonIgnore keeps this out of deserialization; SendAsync fills it from the real HTTP
            /// status after parsing, so both the parsed envelope and the fallback envelope carry
            /// it.
            /// </summary>
            [JsonIgnore]
            public int HttpStatusCode { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; } = string.Empty;

            private Dictionary<string, string> _data = new();

            [JsonProperty("data")]
            public Dictionary<string, string> Data
            {
                // The getter and setter both turn null into an empty dictionary, so a body with
                // "data": null or no data key still gives an empty, non-null map that callers can
                // enumerate.
                get => _data ??= new();
                set => _data = value ?? new();
            }

            /// <summary>
            /// Writes a "Data:" header followed by one key:value line per entry, or a placeholder
            /// line when the map is empty.
            /// </summary>
            public override string ToString()
            {
                var output = new StringBuilder();
                output.AppendLine("Data:");
                if (Data != null && Data.Count > 0)
                {
                    foreach (var kvp in Data)
                        output.AppendLine(kvp.Key + ":" + kvp.Value);
                }
                else
                {
                    output.AppendLine("Data is null or empty.");
                }
                return output.ToString();
            }
        }

        /// <summary>
        /// Response payload carrying token data as raw JSON values.
        /// </summary>
        public class TokenResponse
        {
            /// <summary>
            /// Values stay as JToken so nested objects, numbers or arrays in token payloads survive
            /// without being flattened to strings.
            /// </summary>
            [JsonProperty("data")]
            public Dictionary<string, JToken> Data { get; set; } = new();

            [JsonProperty("status")]
            public string? Status { get; set; }

            [JsonProperty("message")]
            public string? Message { get; set; }

            /// <summary>
            /// Concatenates all JSON values into a single string for inspection.
            /// </summary>
            public override string ToString()
            {
                // Null or empty Data gives an empty string with no header; each value is written
                // compactly with Formatting.None, and a null token is written as the text null.
                if (Data == null || Data.Count == 0) return string.Empty;
                var sb = new StringBuilder();
                foreach (var kv in Data)
                    sb.Append(kv.Key).Append(':').Append(kv.Value?.ToString(Formatting.None) ?? "null").AppendLine();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Only HttpRequestException triggers a retry, after a fixed two-second pause. With
        /// maxRetries 3 there are at most four attempts, and the fourth failure escapes because the
        /// filter no longer matches. Other exceptions propagate at once, including an HttpClient
        /// timeout, which surfaces as TaskCanceledException.
        /// </summary>
        private async Task<HttpResponseMessage> RequestRetryAsync(
       Func<Task<HttpResponseMessage>> processRequest,
       int maxRetries = 3)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    return await processRequest().ConfigureAwait(false);
                }
                catch (HttpRequestException) when (retryCount < maxRetries)
                {
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Executes an authenticated request and deserializes the LMS JSON response.
        /// </summary>
        /// <param name="uri">Request URI (relative to base address or absolute).</param>
        /// <param name="accessToken">Optional bearer token to include in Authorization header.</param>
        /// <param name="method">Http method to use (GET/POST).</param>
        /// <param name="formContent">Optional form body for POST calls.</param>
        /// <returns>Parsed response or an error envelope if parsing failed.</returns>
        public async Task<Response> SendAsync(
             string uri,
             string accessToken,
             HttpMethod method,
             IEnumerable<KeyValuePair<string, string>>? formContent = null)
        {
            // The message is created inside the delegate so each retry gets a new
            // HttpRequestMessage, because one message cannot be sent twice. A form body is
            // attached only for POST with non-null content; other methods ignore formContent.
            using var response = await RequestRetryAsync(() =>
            {
                var request = new HttpRequestMessage(method, uri);
                if (!string.IsNullOrEmpty(accessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (method == HttpMethod.Post && formContent != null)
                {
                    request.Content = new FormUrlEncodedContent(formContent);
                }
                return _httpClient.SendAsync(request);
            }).ConfigureAwait(false);

            // The body is read before the status is examined so that error bodies can also be
            // parsed or previewed.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            int http = (int)response.StatusCode;

            Response responseData;
            try
            {
                // An empty body or the literal null deserializes to null, which becomes an empty
                // Response with blank Status and Message.
                responseData = JsonConvert.DeserializeObject<Response>(content) ?? new Response();
                responseData.Data = responseData.Data ?? new Dictionary<string, string>();
            }
            catch (JsonException)
            {
                // Handles non-JSON bodies such as an HTML error page. For example, a 502 with a
                // 1000-character body yields Status "error" and a message holding StatusCode=502
                // plus the first 256 characters.
                responseData = new Response
                {
                    Status = "error",
                    Message = $"Non-JSON response. StatusCode={http}; BodyPreview={Truncate(content, 256)}"
                };
            }

            // Fills Message only when the body supplied none and the status is outside 2xx. For
            // example, a 404 with {} gives "HTTP 404 NotFound". Status is left as parsed.
            if (string.IsNullOrEmpty(responseData.Message) && !response.IsSuccessStatusCode)
            {
                responseData.Message = $"HTTP {(int)response.StatusCode} {response.StatusCode}";
            }

            responseData.HttpStatusCode = http;
            return responseData;
        }

        /// <summary>
        /// Same as SendAsync above, with the form pairs given one by one.
        /// </summary>
        public Task<Response> SendAsync(
             string uri,
             string accessToken,
             HttpMethod method,
             params KeyValuePair<string, string>[] formContent)
            => SendAsync(uri, accessToken, method, (IEnumerable<KeyValuePair<string, string>>)formContent);

        /// <summary>
        /// Builds and retries the request exactly as SendAsync does. A non-2xx status returns an
        /// error envelope with the status and a body preview before any parsing is tried. A
        /// successful body that fails to parse throws InvalidOperationException wrapping the
        /// JsonException instead of returning an envelope.
        /// </summary>
        public async Task<TokenResponse> SendTokensAsync(
             string uri,
             string accessToken,
             HttpMethod method,
             IEnumerable<KeyValuePair<string, string>>? formContent = null)
        {
            using var response = await RequestRetryAsync(() =>
            {
                var request = new HttpRequestMessage(method, uri);
                if (!string.IsNullOrEmpty(accessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (method == HttpMethod.Post && formContent != null)
                {
                    request.Content = new FormUrlEncodedContent(formContent);
                }

                return _httpClient.SendAsync(request);
            }).ConfigureAwait(false);

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return new TokenResponse
                {
                    Status = "error",
                    Message = $"HTTP {(int)response.StatusCode} {response.StatusCode}; BodyPreview={Truncate(content, 256)}",
                    Data = new Dictionary<string, JToken>()
                };
            }

            TokenResponse responseData;
            try
            {
                // A null result, for example from a body of null, becomes an error envelope whose
                // Data starts as an empty dictionary, so callers never get null back.
                responseData = JsonConvert.DeserializeObject<TokenResponse>(content)
                                 ?? new TokenResponse { Status = "error", Message = "Empty or null JSON." };

                // Ensure Data is not null
                responseData.Data = responseData.Data ?? new Dictionary<string, JToken>();
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("Token response JSON was invalid.", ex);
            }

            return responseData;
        }
        /// <summary>
        /// Returns an empty string for null or empty input and at most max characters otherwise; a
        /// 300-character body with max 256 keeps characters 0 to 255.
        /// </summary>
        private static string Truncate(string? s, int max)
            => string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= max ? s : s.Substring(0, max));
    }
}
