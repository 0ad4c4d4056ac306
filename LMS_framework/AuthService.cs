/*
 * Obtains and caches OIDC access tokens through MSAL and reads claims out of them. The caller
 * builds an AuthService, then must await CreatePublicClientApplicationAsync, which creates the
 * MSAL client and attaches a file-backed token cache. Every token method goes through GetClient
 * and throws until that has succeeded. Token acquisition and cache clearing run one at a time
 * behind a static semaphore, and each token obtained is handed to HttpCacheHelper.SaveOfflineToken
 * under the cache key. The claim getters decode the access token into a TokenInfo on each call and
 * map payload values to strings, dates or licence seat lists.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;
using Microsoft.Identity.Client.Extensions.Msal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LMS_framework
{
    public class AuthService
    {
        private IPublicClientApplication _publicClientApplication;
        private readonly string _clientId;
        private readonly string _authority;
        private readonly string _redirectUri;
        private readonly string[] _scopes;
        private readonly string _cacheKey;
        /// <summary>
        /// Set only after the persistent cache is registered; EnsureClientInitialized checks it
        /// before any token call.
        /// </summary>
        private bool _isClientInitialized;
        // One-shot: when set, the next interactive login attempt prompts with
        // `Prompt.ForceLogin` so the credential form is shown again.
        private volatile bool _forceNextLoginPrompt;
        /// <summary>
        /// Shared by CreatePublicClientApplicationAsync and GetClient around every access to the
        /// client field.
        /// </summary>
        private readonly object _publicClientLock = new object();

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so its single permit is shared by every AuthService in the process: only one
        /// acquire, username/password or clear operation runs at a time across all instances.
        /// </summary>
        private static readonly SemaphoreSlim _tokenSemaphore = new SemaphoreSlim(1, 1);

        public AuthService(string clientId, string authority, string redirectUri, string[] scopes,
            string cacheKey)
        {
            _clientId = clientId;
            _authority = authority;
            _redirectUri = redirectUri;
            _scopes = scopes;
            _cacheKey = cacheKey;
        }

        /// <summary>
        /// Returns true if client was created successfully, false if an error occurred.
        /// </summary>
        public async Task<bool> CreatePublicClientApplicationAsync()
        {
            var cacheDir = HttpCacheHelper.CacheDirectory;
            // This path is only used to delete a cache file that fails to load.
            var cacheFilePath = Path.Combine(cacheDir, "msal_cache.dat");

            // The keyring setting applies on Linux only; Windows keeps the DPAPI-protected file.
            var storageProperties = new StorageCreationPropertiesBuilder("msal_cache.dat", cacheDir)
                .WithLinuxKeyring("LMS_framework.tokencache", MsalCacheHelper.LinuxKeyRingDefaultCollection, "LMS token cache",
                    new KeyValuePair<string, string>("Version", "1"), new KeyValuePair<string, string>("Cache", cacheDir))
                .Build();

            // At most two attempts. A failure on the first deletes an existing cache file and
            // retries with an empty cache; a second failure, or a first failure with no file to
            // delete, returns false instead of throwing.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var mcHelper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);

                    lock (_publicClientLock)
                    {
                        _publicClientApplication =
                            PublicClientApplicationBuilder.Create(_clientId)
                                .WithExperimentalFeatures(true)
                                .WithOidcAuthority(_authority)
                                .WithRedirectUri(_redirectUri)
                                .WithWindowsEmbeddedBrowserSupport()
                                .Build();
                    }

                    // Registering the persistent cache makes accounts from earlier runs visible to
                    // GetAccountsAsync, which drives the branch choice in AcquireTokenAsync.
                    mcHelper.RegisterCache(_publicClientApplication.UserTokenCache);
                    _isClientInitialized = true;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "action=token_cache_create_fail attempt={Attempt} reason={Reason}",
                        attempt + 1, ex.Message);
                    if (attempt == 0 && File.Exists(cacheFilePath))
                    {
                        // A delete failure is ignored and the retry still runs.
                        try { File.Delete(cacheFilePath); }
                        catch { }
                        continue;
                    }
                    return false;
                }
            }
            return false;
        }

        public void EnsureClientInitialized()
        {
            // Precondition for every token method; throws rather than returning false.
            if (!_isClientInitialized)
                throw new InvalidOperationException("Auth client not initialized. Call InitializeAsync() first.");
        }

        private IPublicClientApplication GetClient()
        {
            EnsureClientInitialized();
            lock (_publicClientLock)
            {
                var client = _publicClientApplication;
                if (client == null)
                    throw new InvalidOperationException("Client not created. Call CreatePublicClientApplicationAsync first.");
                return client;
            }
        }

        public async Task<AuthenticationResult> AcquireTokenAsync(bool forceRefresh)
        {
            // Released in finally, so a thrown MSAL error or cancellation never leaves the
            // semaphore held.
            await _tokenSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var client = GetClient();
                var accounts = await client.GetAccountsAsync().ConfigureAwait(false);
                // The branch depends on the cached account count: 0 goes interactive, 1 tries
                // silent first, and 2 or more shows the account picker.
                var accountCount = accounts.Count();

                // Consume the freshLogin flag at the start of the attempt so it
                // only applies to this attempt.
                bool freshLogin = _forceNextLoginPrompt;
                // Cleared even when the silent or account-picker path runs, so a flag set before a
                // silent success is dropped unused.
                _forceNextLoginPrompt = false;

                AuthenticationResult result;

                // No cached account: the embedded web view prompts for sign-in, and forceRefresh
                // has no effect here.
                if (accountCount == 0)
                {
                    var b = client.AcquireTokenInteractive(_scopes).WithUseEmbeddedWebView(true);
                    if (freshLogin) b = b.WithPrompt(Prompt.ForceLogin);
                    result = await b.ExecuteAsync().ConfigureAwait(false);
                }
                else if (accountCount == 1)
                {
                    var account = accounts.First();
                    try
                    {
                        var builder = client.AcquireTokenSilent(_scopes, account);
                        // forceRefresh bypasses any cached access token so MSAL fetches a new one.
                        if (forceRefresh)
                            builder = builder.WithForceRefresh(true);
                        result = await builder.ExecuteAsync().ConfigureAwait(false);
                    }
                    catch (MsalUiRequiredException)
                    {
                        // Silent renewal needs user input, so fall back to the same interactive
                        // flow as the no-account case.
                        var b = client.AcquireTokenInteractive(_scopes).WithUseEmbeddedWebView(true);
                        if (freshLogin) b = b.WithPrompt(Prompt.ForceLogin);
                        result = await b.ExecuteAsync().ConfigureAwait(false);
                    }
                }
                else
                {
                    // Multiple cached accounts — show the account picker so the
                    // user can choose which session to continue.
                    result = await client.AcquireTokenInteractive(_scopes)
                        .WithUseEmbeddedWebView(true)
                        .WithPrompt(Prompt.SelectAccount)
                        .ExecuteAsync().ConfigureAwait(false);
                }

                // Reached only when one of the three branches succeeds. Only the access token is
                // saved, and in the multi-account branch neither forceRefresh nor freshLogin
                // applies.
                HttpCacheHelper.SaveOfflineToken(_cacheKey, result.AccessToken);
                return result;
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
            {
                // A user closing the login window is logged at info level and rethrown unchanged;
                // other exceptions pass through without logging here.
                Log.Info("User canceled authentication.");
                throw;
            }
            finally
            {
                _tokenSemaphore.Release();
            }
        }

        public async Task<AuthenticationResult> AcquireTokenByUsernamePasswordAsync(
            string username, string password)
        {
            await _tokenSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var client = GetClient();
                var accounts = await client.GetAccountsAsync().ConfigureAwait(false);

                // With exactly one cached account a forced silent refresh is tried first and the
                // given username and password go unused; with none or several, the credentials are
                // sent directly.
                if (accounts.Count() == 1)
                {
                    try
                    {
                        var refreshResult = await client
                            .AcquireTokenSilent(_scopes, accounts.First())
                            .WithForceRefresh(true)
                            .ExecuteAsync().ConfigureAwait(false);
                        HttpCacheHelper.SaveOfflineToken(_cacheKey, refreshResult.AccessToken);
                        return refreshResult;
                    }
                    catch (MsalUiRequiredException) { /* fall through */ }
                }

                // Password flow with no UI: MSAL exceptions, such as those for rejected
                // credentials, propagate to the caller.
                var result = await client
                    .AcquireTokenByUsernamePassword(_scopes, username, password)
                    .ExecuteAsync().ConfigureAwait(false);
                HttpCacheHelper.SaveOfflineToken(_cacheKey, result.AccessToken);
                return result;
            }
            finally
            {
                _tokenSemaphore.Release();
            }
        }

        public void FlagForFreshLogin()
        {
            // Volatile, so a flag set on another thread is seen by the next AcquireTokenAsync,
            // which reads and clears it.
            _forceNextLoginPrompt = true;
        }

        public async Task ClearTokenAsync()
        {
            await _tokenSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var client = GetClient();
                var accounts = await client.GetAccountsAsync().ConfigureAwait(false);
                // Accounts are re-queried after each removal rather than iterating one snapshot;
                // the loop ends when the cache reports none.
                while (accounts.Any())
                {
                    var account = accounts.First();
                    await client.RemoveAsync(account).ConfigureAwait(false);
                    accounts = await client.GetAccountsAsync().ConfigureAwait(false);
                }
                // Runs only after every account is removed; if RemoveAsync throws, this step is
                // skipped and the semaphore is still released.
                HttpCacheHelper.ClearAllCache();
            }
            finally
            {
                _tokenSemaphore.Release();
            }
        }

        /// <summary>
        /// Each getter parses the token afresh, and a string that is not a JWT throws from the
        /// TokenInfo constructor.
        /// </summary>
        public string GetSessionId(string accessToken) => new TokenInfo(accessToken).SessionId;

        public string GetSupportEmail(string accessToken) => new TokenInfo(accessToken).SupportEmail;

        /// <summary>
        /// Reads the Group Membership claim as a JSON list of strings. It returns the text after
        /// the slash in the first entry that splits into exactly two parts with a non-empty second
        /// part. Example: ["/Sales/Emea", "/Sales"] skips the first entry, which has three parts,
        /// and returns "Sales". No match or no claim gives an empty string.
        /// </summary>
        public string GetCompany(string accessToken)
        {
            var ti = new TokenInfo(accessToken);
            var raw = ti.Company;
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            var list = JsonConvert.DeserializeObject<List<string>>(raw) ?? new List<string>();
            foreach (var item in list)
            {
                var parts = item.Split('/');
                if (parts.Length == 2 && !string.IsNullOrEmpty(parts[1]))
                    return parts[1];
            }
            return string.Empty;
        }

        public string GetEmail(string accessToken) => new TokenInfo(accessToken).Email;

        public string GetUserName(string accessToken) => new TokenInfo(accessToken).Name;

        public DateTime GetIssuedAtUTC(string accessToken)
        {
            var ti = new TokenInfo(accessToken);
            // A missing iat claim reads as 0, which converts to the Unix epoch rather than
            // throwing.
            return DateTimeOffset.FromUnixTimeSeconds(ti.IssuedAt).UtcDateTime;
        }

        public DateTime GetExpiryUTC(string accessToken)
        {
            var ti = new TokenInfo(accessToken);
            // A missing exp likewise yields the Unix epoch, so such a token reads as long expired.
            return DateTimeOffset.FromUnixTimeSeconds(ti.Expiry).UtcDateTime;
        }

        /// <summary>
        /// Parse the checked_out_v3 claim from a token and return the seat objects.
        /// The suffix after the last underscore of the Feature field is moved into
        /// the LicenceType field.
        /// </summary>
        public List<CheckedOutLicenseV3> ParseCheckedOutLicensesV3(string accessToken)
        {
            var ti = new TokenInfo(accessToken);
            var json = ti.CheckedOutV3Json;

            // A missing or blank claim gives an empty list, as does malformed JSON below, so
            // callers never receive null.
            if (string.IsNullOrWhiteSpace(json))
                return new List<CheckedOutLicenseV3>();

            List<CheckedOutLicenseV3> raw;
            try
            {
                raw = JsonConvert.DeserializeObject<List<CheckedOutLicenseV3>>(json)
                      ?? new List<CheckedOutLicenseV3>();
            }
            catch (Exception ex)
            {
                Log.Warn("action=parse_checkedout_v3_fail detail={detail}", ex.Message);
                return new List<CheckedOutLicenseV3>();
            }

            // Split Feature into base + LicenceType (text after the last underscore).
            foreach (var licence in raw)
            {
                // Entries without a Feature keep whatever LicenceType deserialization gave them.
                if (string.IsNullOrEmpty(licence.Feature)) continue;
                var lastUnderscore = licence.Feature.LastIndexOf('_');
                // "Viewer_Node" becomes Feature "Viewer" and LicenceType "Node", and
                // "Viewer_Pro_Node" splits at the last underscore into "Viewer_Pro" and "Node".
                // Index 0 is excluded, so "_Node" keeps its Feature and gets an empty LicenceType.
                if (lastUnderscore > 0)
                {
                    licence.LicenceType = licence.Feature.Substring(lastUnderscore + 1);
                    licence.Feature = licence.Feature.Substring(0, lastUnderscore);
                }
                else
                {
                    licence.LicenceType = "";
                }
            }

            return raw;
        }

        /// <summary>
        /// Success is 0, Yes and No are positive answers, and every failure value is negative.
        /// </summary>
        public enum Result
        {
            Success                     =   0,
            Error                       =  -1,
            Yes                         =   1,
            No                          =   2,
            ClockDriftSuspected         =  -3,
            Offline                     = -50,
            OfflineModeNotAllowed       = -51,
            GracePeriodExpired          = -54,
            InvalidStatusJson           = -55,
            IntegrityCheckFailed        = -57,
            HandshakeFailed             = -58,
            TimeSkewDetected            = -59,
            LicenseExpired              = -90,
            NoSeatsAvailable            = -91,
            AlreadyCheckedOut           = -92,
            Orphaned                    = -93,
            CheckedOutByAnotherProcess  = -94,
            NoCheckedOutLicenses        = -95,
            NoTokensAvailable           = -96,
        }

        /// <summary>
        /// Holds both the handler-parsed JwtSecurityToken and a separately decoded JObject of the
        /// payload. The claim properties read the JObject and fall back to the defaults shown, or 0
        /// for numbers, when a claim is missing.
        /// </summary>
        public class TokenInfo
        {
            public JwtSecurityToken Token { get; }
            public JObject Payload { get; }

            public string SessionId => GetClaim<string>("sid") ?? "";
            public string MachineId => GetClaim<string>("machine_id") ?? "";
            /// <summary>
            /// For an array or object claim this returns its JSON text, which
            /// ParseCheckedOutLicensesV3 and GetCompany then deserialize again.
            /// </summary>
            public string CheckedOutV3Json => Payload["checked_out_v3"]?.ToString() ?? "";
            public string SupportEmail => GetClaim<string>("support_email") ?? "support@vendor.example";
            public string Email => GetClaim<string>("email") ?? "";
            public string Name => GetClaim<string>("name") ?? "";
            public string Company => Payload["Group Membership"]?.ToString() ?? "";
            public long IssuedAt => GetClaim<long>("iat");
            public long Expiry => GetClaim<long>("exp");
            public double GracePeriod => GetClaim<double>("grace_period");

            public TokenInfo(string accessToken)
            {
                var handler = new JwtSecurityTokenHandler();
                // Throws InvalidOperationException when the handler returns something other than a
                // JwtSecurityToken; a malformed string throws from ReadToken itself.
                Token = handler.ReadToken(accessToken) as JwtSecurityToken
                    ?? throw new InvalidOperationException("Invalid token");
                Payload = DecodePayload(accessToken);
            }

            private JObject DecodePayload(string jwt)
            {
                // Payload is the second part (index 1)
                string payloadBase64 = jwt.Split('.')[1];

                // Fix padding for base64
                payloadBase64 = payloadBase64.Replace('-', '+').Replace('_', '/');
                // Converts base64url to standard base64 and restores padding: a 10-character
                // payload has remainder 2 and gets "==", an 11-character one gets "=", and a
                // multiple of 4 needs none.
                switch (payloadBase64.Length % 4)
                {
                    case 2: payloadBase64 += "=="; break;
                    case 3: payloadBase64 += "="; break;
                }

                byte[] bytes = Convert.FromBase64String(payloadBase64);
                string json = Encoding.UTF8.GetString(bytes);
                return JObject.Parse(json);
            }

            /// <summary>
            /// A missing claim returns default(T): 0 for long and double, null for string.
            /// </summary>
            public T GetClaim<T>(string claim)
            {
                var token = Payload[claim];
                if (token == null) return default;
                return token.ToObject<T>();
            }

            /// <summary>
            /// Always returns a sequence: empty when the claim is missing, the items when it is an
            /// array, otherwise a one-item array.
            /// </summary>
            public IEnumerable<T> GetClaims<T>(string claim)
            {
                var token = Payload[claim];
                if (token == null) return Enumerable.Empty<T>();
                if (token.Type == JTokenType.Array)
                    return token.ToObject<IEnumerable<T>>();
                return new[] { token.ToObject<T>() };
            }

            /// <summary>
            /// The output holds the header and decoded payload as JSON; the token's signature part
            /// is not included.
            /// </summary>
            public string ToSafeDebugString()
            {
                var headerObj = new JObject();
                foreach (var kvp in Token.Header)
                    headerObj[kvp.Key] = JToken.FromObject(kvp.Value);

                var obj = new JObject
                {
                    ["header"] = headerObj,
                    ["payload"] = Payload
                };
                return obj.ToString();
            }
        }

        /// <summary>
        /// One entry in the `checked_out_v3` claim.
        /// </summary>
        public class CheckedOutLicenseV3
        {
            /// <summary>
            /// Properties without JsonProperty bind by Newtonsoft's name matching, which falls back
            /// to ignoring case.
            /// </summary>
            public string SessionId { get; set; }
            public string LicenceNumber { get; set; }
            public string Feature { get; set; }

            /// <summary>
            /// Populated by ParseCheckedOutLicensesV3 from the Feature suffix.
            /// </summary>
            public string LicenceType { get; set; }

            public string EndDate { get; set; }
            public string GracePeriod { get; set; }
            public string GroupName { get; set; }

            /// <summary>Seat-owner machine id.</summary>
            [JsonProperty("machineId")]
            public string MachineId { get; set; }

            /// <summary>Planned-offline seat.</summary>
            [JsonProperty("plannedOffline")]
            public bool? PlannedOffline { get; set; }

            /// <summary>
            /// This nullable int is separate from the string LicenceNumber and binds to a different
            /// JSON key; it stays null when the key is absent.
            /// </summary>
            [JsonProperty("licenseNumber")]
            public int? LicenseNumber { get; set; }

            [JsonProperty("licenseTypeNumber")]
            public int? LicenseTypeNumber { get; set; }
        }
    }
}
