/*
 * Coordinates authentication and user-claim lookups for a licence-server client. The constructor
 * loads configuration from a directory, sets up caching and logging, and wires one HttpClient into
 * the API client alongside the auth, licence and handshake helpers. Token, logout, cache-clearing
 * and claim operations first check that a handshake succeeded, then get a token from the auth
 * service. Claim lookups use a token path that falls back to a cached offline token, checked by
 * signature and issuer, when the online attempt fails for network or service reasons. Logout
 * clears the local token cache whatever the server answers, and disposing the instance disposes
 * the shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Tokens;
using NLog;

namespace LMS_framework
{
    /// <summary>
    /// Facade over the AuthN/LMS services.
    /// </summary>
    public class Auth : IDisposable
    {
        internal readonly Logger Logger;
        /// <summary>
        /// Shares the same HttpClient instance as this class, so after Dispose it can no longer
        /// send.
        /// </summary>
        internal readonly ApiClient apiClient;
        internal readonly AuthService authService;
        internal readonly LicenceService licenceService;
        internal readonly AuthConfig config;
        /// <summary>
        /// The token, logout, clear and claim methods call its EnsureHandshakeSuccessful check
        /// before anything else, so Handshake on this same instance comes first.
        /// </summary>
        internal readonly HandshakeManager handshakeManager;
        internal readonly HttpClient httpClient;

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        internal bool disposed = false;

        /// <summary>
        /// The same key goes to AuthService and is used to look up the offline token in
        /// HttpCacheHelper, so changing it here moves both.
        /// </summary>
        internal readonly string cacheKey = "AuthToken";

        /// <summary>
        /// The provider that the LMS endpoints belong to.
        /// </summary>
        internal string ProviderName => config.FactoryUri;

        // API responses and key/value strings
        internal readonly string SuccessString = "success";
        /// <summary>
        /// These strings are compared case-insensitively by IsSuccess and IsNotFound below.
        /// </summary>
        internal readonly string NotFoundString = "not_found";

        /// <summary>
        /// Instantiate the orchestrator with configuration pulled from the supplied directory.
        /// </summary>
        /// <param name="baseDirectory">Directory containing LicenceClientConfig.ini, authenticationParameters.ini and certs.</param>
        public Auth(string baseDirectory)
        {
            // Configuration is loaded first because the cache helper, the logger and the auth
            // service below all read values from it.
            config = new AuthConfig(baseDirectory);
            HttpCacheHelper.Initialize(config.Environment);

            Logger = LoggingHelper.ConfigureLogger("AuthLog", config.Environment, "Auth");

            handshakeManager = new HandshakeManager();
            // This setting is process-wide on ServicePointManager, so it limits every HTTP caller
            // in the process to TLS 1.2 and 1.3.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // One client with a 60-second timeout serves both the API client and the authority
            // probe; a timeout raises TaskCanceledException, which ApiClient's retry helper does
            // not retry.
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            apiClient = new ApiClient(httpClient);
            authService = new AuthService(
                config.AuthNClientId, config.Authority, config.RedirectUri, config.Scopes, cacheKey);


            licenceService = new LicenceService();

            Logger.Debug("Initialized Auth instance");
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Releases the managed HttpClient only when called from Dispose; the flag is set on either
        /// path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    httpClient?.Dispose();
                }
                disposed = true;
            }
        }
        /// <summary>
        /// Tolerant status check: LMS sometimes returns "Success" (capital S).
        /// </summary>
        internal bool IsSuccess(ApiClient.Response response)
            => SuccessString.Equals(response.Status, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A null Status compares unequal, so such a response counts as neither success nor
        /// not-found.
        /// </summary>
        internal bool IsNotFound(ApiClient.Response response)
            => NotFoundString.Equals(response.Status, StringComparison.OrdinalIgnoreCase);

        // Returns true if the authority's OpenID configuration endpoint answers
        // with a success status within the given timeout.
        internal async Task<bool> ProbeAuthorityReachableAsync(int timeoutSeconds = 5)
        {
            try
            {
                // A trailing slash on the authority is trimmed first so the discovery path is not
                // joined with a double slash.
                var probeUrl = config.Authority.TrimEnd('/') + "/.well-known/openid-configuration";
                // Caps the probe at timeoutSeconds, 5 by default, well under the client's
                // 60-second timeout; cancellation lands in the catch and yields false.
                using var cts = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(timeoutSeconds));
                using var response = await httpClient.GetAsync(probeUrl, cts.Token)
                                                     .ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Any HTTP/TLS/DNS/timeout failure = not reachable.
                return false;
            }
        }

        // Tries the online path first. On a network, cancellation or MSAL
        // failure (other than one requiring user interaction) it falls back to
        // a cached offline token, validates its signature and issuer, and
        // returns it. Without a cached offline token the original error is rethrown.
        private async Task<string> AcquireTokenForClaimsAsync()
        {
            try
            {
                // Used by the claim lookups below; the argument false matches LogoutAsync's call,
                // while GetTokenAsync passes true.
                AuthenticationResult authResult = await authService.AcquireTokenAsync(false)
                                                                    .ConfigureAwait(false);
                Logger.Debug(
                    "AcquireTokenForClaims: online token, expires={Expiry} utc",
                    authService.GetExpiryUTC(authResult.AccessToken).ToString("o"));
                return authResult.AccessToken;
            }
            catch (Exception ex) when (
                ex is HttpRequestException ||
                ex is TaskCanceledException ||
                ex is OperationCanceledException ||
                ex is InvalidOperationException ||
                (ex is MsalException && !(ex is MsalUiRequiredException)))
            {
                // Reached only for the filtered exception types; MsalUiRequiredException and any
                // other type propagate unchanged from the online call. The token stored under
                // cacheKey is preferred over the planned offline token.
                var cachedOffline = HttpCacheHelper.GetOfflineToken(cacheKey)
                                 ?? HttpCacheHelper.GetPlannedOfflineToken();
                // With neither token cached, the bare throw rethrows the original online failure
                // with its stack trace intact.
                if (cachedOffline is null)
                    throw;

                var issuerSigningKeys = OfflineKeyLoader.Load(config.Environment);

                var handler = new JwtSecurityTokenHandler();
                // ValidateToken throws when the signature matches none of the loaded keys or the
                // issuer differs from the configured authority, so a bad cached token surfaces as
                // that exception instead of being returned. Audience and lifetime are not checked,
                // so an expired offline token still passes.
                handler.ValidateToken(
                    cachedOffline,
                    new TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKeys = issuerSigningKeys,
                        ValidateIssuer = true,
                        ValidIssuer = config.Authority,
                        ValidateAudience = false,
                        ValidateLifetime = false,
                    },
                    out _);

                Logger.Debug("AcquireTokenForClaims: network unavailable, using validated offline token.");
                return cachedOffline;
            }
        }




        /// <summary>
        /// Performs the LMS handshake.
        /// </summary>
        /// <param name="pass">Shared secret agreed out-of-band.</param>
        public (int, string) Handshake(string pass)
        {
            Logger.Debug("Step: Starting Handshake");
            // Unlike the other operations this one is not gated on a prior handshake; the
            // manager's result tuple is returned unchanged.
            return handshakeManager.PerformHandshake(pass);
        }

        /// <summary>
        /// Retrieves a valid access token.
        /// </summary>
        public async Task<(int, string)> GetTokenAsync()
        {
            // Runs outside the try, so a missing handshake propagates without the
            // token_acquire_fail log entry.
            handshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get Token");
            try
            {
                // Failures are logged and rethrown unchanged; this path has no offline fallback,
                // unlike the claim lookups.
                var authResult = await authService.AcquireTokenAsync(true).ConfigureAwait(false);
                return (0, authResult.AccessToken);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "action=token_acquire_fail reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Logs the current user out of Keycloak and clears cached MSAL tokens.
        /// </summary>
        public async Task<int> LogoutAsync()
        {
            handshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Logout");

            try
            {
                // Both tokens are needed: the access token supplies the email used in log entries,
                // and without an ID token no logout request is sent, although the finally block
                // still clears the cache.
                var authResult = await authService.AcquireTokenAsync(false).ConfigureAwait(false);
                string userEmail = authService.GetEmail(authResult.AccessToken);

                if (string.IsNullOrEmpty(authResult.IdToken))
                {
                    Logger.Warn("action=logout result=skip reason=no_id_token user={user}", userEmail);
                    return 0;
                }

                // Form fields for the logout POST: the client id, and the ID token as the hint.
                var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("client_id", config.AuthNClientId),
                new KeyValuePair<string, string>("id_token_hint", authResult.IdToken)
            };

                // Use the same tolerant response handling as other calls.
                // We *should not* deserialize this as a strict Keycloak error schema, because endpoints/proxies can return non-JSON bodies on errors.
                var response = await apiClient.SendAsync(
                    config.BuildNonSpiUrl(config.LogoutUri),
                    null,
                    HttpMethod.Post,
                    parameters).ConfigureAwait(false);

                // Passing a null token above means no Authorization header is sent, so the request
                // is identified only by its form fields. Any status outside 200 to 299 is logged
                // as a warning, including a non-JSON error page that SendAsync turned into an
                // envelope.
                if (response.HttpStatusCode < 200 || response.HttpStatusCode >= 300)
                {
                    Logger.Warn(
                        "action=logout result=error user={user} status={status} message={message}",
                        userEmail,
                        response.HttpStatusCode,
                        response.Message);
                    // The error path and the success path both return 0, so the outcome is visible
                    // only in the logs.
                    return 0;
                }

                Logger.Info("action=logout result=success user={user}", userEmail);

                return 0;
            }
            catch (Exception ex)
            {
                // Exceptions, for example from token acquisition, are logged and rethrown, and the
                // finally block still runs.
                Logger.Warn(ex, "action=logout result=error reason={reason}", ex.Message);
                throw;
            }
            finally
            {
                // Clear MSAL state / token cache so a subsequent login is guaranteed clean.
                try
                {
                    // Runs after every exit from the try, including early returns and rethrown
                    // exceptions; a failure here is only logged, so it never replaces the method's
                    // own result or exception.
                    await authService.ClearTokenAsync().ConfigureAwait(false);
                    Logger.Debug("action=logout result=local_cache_cleared");
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "action=logout result=cache_clear_fail reason={reason}", ex.Message);
                }
            }
        }


        /// <summary>
        /// Not gated on a handshake. Client creation must succeed before the username/password
        /// flow; if it returns false, the method returns -1 without attempting a login.
        /// </summary>
        public async Task<int> SeedTestTokenAsync(string username, string password)
        {
            if (!await authService.CreatePublicClientApplicationAsync().ConfigureAwait(false))
            {
                Logger.Error("action=seed_token result=error reason=client_creation_failed");
                return -1;
            }
            try
            {
                AuthenticationResult authResult =
                    await authService.AcquireTokenByUsernamePasswordAsync(username, password)
                        .ConfigureAwait(false);

                Logger.Info("action=seed_token result=success user={user}",
                    authService.GetEmail(authResult.AccessToken));

                return 0;
            }
            catch (MsalServiceException ex)
            {
                // MsalServiceException is caught before the general MsalException it derives from,
                // so server rejections log the service error code; exception types other than
                // these two propagate.
                Logger.Error(ex, "action=seed_token result=error reason=keycloak_rejected error_code={code}", ex.ErrorCode);
                return -1;
            }
            catch (MsalException ex)
            {
                Logger.Error(ex, "action=seed_token result=error reason={reason}", ex.Message);
                return -1;
            }
        }

        // Imports an offline token file through the cache helper.
        // Returns 0 on success and -1 on failure.
        public int ImportOfflineToken(string filePath)
        {
            // Not gated on a handshake; the helper's boolean maps to 0 or -1, and both outcomes
            // are logged with the path.
            bool imported = HttpCacheHelper.ImportOfflineToken(filePath);
            Logger.Info(
                "action=import_offline_token result={result} path={path}",
                imported ? "success" : "error",
                filePath);

            return imported ? 0 : -1;
        }


        /// <summary>
        /// Clears MSAL/Windows cache entries for the current account.
        /// </summary>
        public async Task<int> ClearTokenAsync()
        {
            // Clearing failures are logged and rethrown here, whereas LogoutAsync only logs them.
            handshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Clear Token");
            try
            {
                await authService.ClearTokenAsync().ConfigureAwait(false);

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "action=clear_token result=error reason={reason}", ex.Message);
                throw;
            }
        }


        public async Task<(int code, string email)> GetSupportEmailAsync()
        {
            handshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get Support Email");

            try
            {
                // Goes through the offline-fallback path, so a validated cached offline token can
                // answer while the authority is unreachable.
                var accessToken = await AcquireTokenForClaimsAsync().ConfigureAwait(false);
                var supportEmail = authService.GetSupportEmail(accessToken);
                // An empty claim returns (-1, "") instead of throwing; for a value that is found,
                // the log records only its length, not the value itself.
                if (supportEmail.Length == 0)
                {
                    Logger.Warn("action=claim_missing claim=support_email");
                    return (-1, "");
                }
                Logger.Debug("Support email retrieved. Length={Len}", supportEmail.Length);
                return (0, supportEmail);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "action=support_email_fail reason={reason}", ex.Message);
                throw;
            }
        }

        public async Task<(int code, string company)> GetCompanyAsync()
        {
            handshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get company");

            try
            {
                var accessToken = await AcquireTokenForClaimsAsync().ConfigureAwait(false);
                // A null claim is turned into an empty string and treated like a missing one,
                // giving (-1, "").
                var company = authService.GetCompany(accessToken) ?? string.Empty;
                if (company.Length == 0)
                {
                    Logger.Warn("action=claim_missing claim=company");
                    return (-1, "");
                }
                Logger.Debug("Company retrieved. Length={Len}", company.Length);
                return (0, company);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "action=company_fail reason={reason}", ex.Message);
                throw;
            }
        }

        public async Task<(int code, string fullname)> GetFullNameAsync()
        {
            handshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get fullName");

            try
            {
                var accessToken = await AcquireTokenForClaimsAsync().ConfigureAwait(false);
                // Follows the same pattern as the company lookup: a null user name counts as
                // missing, and exceptions from token acquisition are logged and then rethrown.
                var userName = authService.GetUserName(accessToken) ?? string.Empty;
                if (userName.Length == 0)
                {
                    Logger.Warn("action=claim_missing claim=fullname");
                    return (-1, "");
                }
                Logger.Debug("Full name retrieved. Length={Len}", userName.Length);
                return (0, userName);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "action=fullname_fail reason={reason}", ex.Message);
                throw;
            }
        }
    }
}
