/*
 * Runs the v3 licence operations (checkout, release, activate, pause, status and licence-list
 * queries) on top of a shared Auth object, whose logger, services, config and API client it
 * reaches through forwarding properties. Most operations first require a successful handshake and
 * then consult the offline flag: before the cutoff they answer from a fixed code or a cached
 * token, and after it they try to get back online. When a network exception escapes an online
 * call, TransitionToOfflineAsync checks a cached trusted-clock result and validates a
 * planned-offline or cached offline token. It then sets the offline flag and cutoff, and for
 * unplanned offline it starts a background probe that flips the client back online and releases
 * checkouts left pending. InitializeAsync must run first: it creates the MSAL client, probes the
 * token scope, builds the telemetry logger and marks the handshake successful; Dispose cancels the
 * probe and detaches the logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Tokens;

namespace LMS_framework
{
    /// <summary>
    /// Handles v3-only licence operations, with offline token fallback.
    /// </summary>
    public class AuthV3 : IAuthVersion, IDisposable
    {
        /// <summary>
        /// Shared Auth instance; every service property below reads through it, so this class holds
        /// no service objects of its own and sees whatever Auth currently holds.
        /// </summary>
        private readonly Auth _auth;

        /// <summary>
        /// True while offline answers are in force, for both planned and unplanned offline. Set by
        /// TransitionToOfflineAsync and cleared by TryRecoverFromExpiredOfflineModeAsync or the
        /// connectivity probe, all under _offlineLock. It is volatile so that reads without the
        /// lock, on caller threads and the probe thread, see the latest write.
        /// </summary>
        private volatile bool _isOfflineLock = false;
        /// <summary>
        /// Set by OfflineFallbackAsync when the imported planned-offline token validates. Release
        /// calls are skipped while it is true and the probe is not started; nothing in this class
        /// sets it back to false.
        /// </summary>
        private volatile bool _isPlannedOffline = false;
        /// <summary>
        /// UTC instant after which offline answers stop and recovery is attempted. It stays at
        /// MaxValue until a transition parses a cutoff, so `UtcNow &gt; _offlineCutoff` is false
        /// before then.
        /// </summary>
        private DateTime _offlineCutoff = DateTime.MaxValue;
        /// <summary>
        /// Guards writes to the offline flag and cutoff, so the probe's re-check-and-clear cannot
        /// interleave with a transition writing the same fields.
        /// </summary>
        private readonly object _offlineLock = new object();
        /// <summary>
        /// The three clock-cache fields are written by the pre-warm task, by
        /// TransitionToOfflineAsync and by the probe's re-range task, and are read by
        /// TransitionToOfflineAsync. Each writer stores the result and timestamp before setting
        /// this flag.
        /// </summary>
        private bool _clockResultCached;
        private int _cachedClockResult;
        private DateTime _clockResultCachedAt = DateTime.MinValue;
        /// <summary>
        /// Age limit for reusing a clock result: with a result cached at 10:00, a transition at
        /// 10:04 reuses it and one at 10:06 runs the verifier again.
        /// </summary>
        private static readonly TimeSpan ClockCacheValidity = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Cancellation source for the currently running connectivity probe. StartConnectivityProbe
        /// replaces it and Dispose cancels it, both under _probeLock, so at most one source is live
        /// at a time.
        /// </summary>
        private CancellationTokenSource _probeCts;
        private readonly object _probeLock = new object();
        /// <summary>
        /// Telemetry logger built in InitializeAsync and subscribed to
        /// TrustedClockVerifier.OnSecurityEvent; null before initialisation, after a failed setup
        /// and after Dispose.
        /// </summary>
        private ClientLogger _clientLogger;

        /// <summary>
        /// These forwarding properties read _auth on every access rather than capturing the objects
        /// once at construction.
        /// </summary>
        private NLog.Logger Logger => _auth.Logger;
        private HandshakeManager HandshakeManager => _auth.handshakeManager;
        private LicenceService LicenceService => _auth.licenceService;
        private AuthConfig Config => _auth.config;
        private AuthService AuthService => _auth.authService;
        private ApiClient ApiClient => _auth.apiClient;
        /// <summary>
        /// IsSuccess and IsNotFound defer to Auth, so the classification of response statuses is
        /// shared with the rest of the Auth code.
        /// </summary>
        private bool IsSuccess(ApiClient.Response r) => _auth.IsSuccess(r);
        private bool IsNotFound(ApiClient.Response r) => _auth.IsNotFound(r);

        /// <summary>
        /// The constructor only stores the Auth reference and does no I/O. Within this class,
        /// MarkHandshakeAsSuccessful is called only from InitializeAsync, and the licence methods
        /// check that mark through EnsureHandshakeSuccessful.
        /// </summary>
        public AuthV3(Auth auth) => _auth = auth;

        /// <summary>
        /// Returns -1 when the MSAL client cannot be created and 0 otherwise. Failures while
        /// building the client logger or starting the pre-warm are logged and do not change the
        /// result.
        /// </summary>
        public async Task<int> InitializeAsync()
        {
            // Logs process id, app domain name, credentials file and configuration file, so later
            // log lines can be tied to the host environment they came from.
            Logger.Info(
                  "action=version_init env={env} pid={pid} process={process} creds_file={credsFile} app_settings={appSettings}",
                  Config.Environment,
                  System.Diagnostics.Process.GetCurrentProcess().Id,
                  AppDomain.CurrentDomain.FriendlyName,
                  Config.CredentialsFilePath,
                  AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            );

            // The MSAL client must exist before any token call; -1 as in the seed path otherwise.
            if (!await AuthService.CreatePublicClientApplicationAsync().ConfigureAwait(false))
            {
                Logger.Error("action=init result=error reason=client_creation_failed");
                return -1;
            }

            // The scope probe runs next, and network and cancellation exceptions from it escape
            // InitializeAsync. In that case the client logger and the handshake mark below are
            // never set up.
            await EnsureCheckedOutV3ScopeAsync().ConfigureAwait(false);

            // The try covers only telemetry setup and the pre-warm launch; an exception here is
            // logged as a warning, and the handshake is still marked and 0 returned.
            try
            {
                // The logger pulls a bearer token through a non-forced acquisition on each upload.
                // Its endpoint delegate is chosen once here: when the telemetry endpoint is not
                // reachable it yields null. It flushes every 5 minutes normally, every 10 seconds
                // for critical entries, in batches of up to 500.
                _clientLogger = new ClientLogger(
                    Logger,
                    _auth.ProviderName,
                    getBearerToken: async () =>
                    {
                        // Goes to _auth.authService directly at call time, so the token comes from
                        // whatever service the Auth instance holds when the logger asks.
                        var r = await _auth.authService.AcquireTokenAsync(false).ConfigureAwait(false);
                        return r.AccessToken;
                    },
                    telemetryEndpoint: this.Config.IsTokenEndpointReachable("telemetry")
                                        ? (Func<string>)(() => this.Config.BuildUrl(this.Config.TelemetryUri, "v3"))
                                        : () => null,
                    flushPendingOnShutdown: true,
                    defaultFlushInterval: TimeSpan.FromMinutes(5),
                    criticalFlushInterval: TimeSpan.FromSeconds(10),
                    maxBatch: 500
                );

                // --- Wire instant log flushing on security events ---
                TrustedClockVerifier.OnSecurityEvent += _clientLogger.TriggerImmediate;

                // Pre-warm the clock check on a background thread so it is never
                // on the critical path of the first licence checkout.
                _ = Task.Run(async () =>
                {
                    // The state file's absence is tested before Verify runs, so firstProvision
                    // describes the state as it was before this verification.
                    bool firstProvision = !File.Exists(TrustedClockProvisioner.GetStatePath());
                    // Fills the shared clock cache from the background thread; a transition within
                    // the next five minutes reuses this value instead of calling the verifier.
                    _cachedClockResult = TrustedClockVerifier.Verify();
                    _clockResultCachedAt = DateTime.UtcNow;
                    _clockResultCached = true;
                    Logger.Debug("TrustedClock pre-warm complete: {Result}", _cachedClockResult);

                    // The machine-known check runs only for a first provisioning whose clock
                    // result is 0; any other result just leaves the cached value in place.
                    if (firstProvision && _cachedClockResult == 0)
                    {
                        await HandleFirstProvisionAsync().ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "action=init result=warn reason=false_env");
            }

            // Not reached when EnsureCheckedOutV3ScopeAsync throws, so in that case the licence
            // methods that call EnsureHandshakeSuccessful do not see a successful handshake from
            // this call.
            HandshakeManager.MarkHandshakeAsSuccessful();

            return 0;
        }

        /// <summary>
        /// Tears down background work at stop / reinit so a probe loop from a
        /// previous session can't update the instance field belonging to a
        /// new Auth instance. Cancels the probe and detaches and disposes the
        /// client logger. Idempotent.
        /// </summary>
        public void Dispose()
        {
            // Taken under _probeLock so Dispose cannot interleave with StartConnectivityProbe
            // swapping in a new source; the running probe sees the cancelled token at its next
            // delay.
            lock (_probeLock)
            {
                _probeCts?.Cancel();
                _probeCts?.Dispose();
                _probeCts = null;
            }

            // Unsubscribes before disposing. TrustedClockVerifier.OnSecurityEvent is raised
            // through the type, so the subscription would otherwise keep the logger reachable and
            // deliver events to it after disposal.
            if (_clientLogger != null)
            {
                TrustedClockVerifier.OnSecurityEvent -= _clientLogger.TriggerImmediate;
                _clientLogger.Dispose();
                _clientLogger = null;
            }
        }

        /// <summary>
        /// Reports 1 for both planned and unplanned offline and 0 otherwise. It does not compare
        /// against the cutoff, so an expired offline state still reads 1 until some call recovers.
        /// </summary>
        public int IsOffline() => _isOfflineLock ? 1 : 0;

        /// <summary>
        /// Handshake and the token, logout and profile queries below pass straight through to Auth
        /// with no offline handling in this class.
        /// </summary>
        public (int, string) Handshake(string pass) => _auth.Handshake(pass);

        public Task<(int, string)> GetTokenAsync() => _auth.GetTokenAsync();

        public Task<int> LogoutAsync() => _auth.LogoutAsync();

        public Task<int> ClearTokenAsync() => _auth.ClearTokenAsync();

        public Task<(int, string)> GetSupportEmailAsync() => _auth.GetSupportEmailAsync();

        public Task<(int, string)> GetCompanyAsync() => _auth.GetCompanyAsync();

        public Task<(int, string)> GetFullNameAsync() => _auth.GetFullNameAsync();

        /// <summary>
        /// Returns 0 when the licence is newly checked out, already held on this machine, or the
        /// client is offline before its cutoff. It returns -51 when offline has expired and
        /// recovery fails, and -1 for a missing session id or a service error; a network failure
        /// returns TransitionToOfflineAsync's code.
        /// </summary>
        public async Task<int> CheckoutAsync(Guid uuid)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Checkout");

            // The offline block repeated in each operation: before the cutoff it answers without
            // any network call, and after the cutoff it tries recovery and continues online only
            // if that succeeds. Recovery is called outside the try below, so its non-network
            // exceptions reach the caller directly.
            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=checkout result=offline_expired");
                        return -51; // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal checkout
                }
                else
                {
                    Logger.Info("action=checkout result=offline");
                    return 0; // Offline success (volatile)
                }
            }

            try
            {
                // Starts with the cached token so that the already-checked-out test can run from
                // its claims without forcing a round trip to the authority.
                var authResult = await AuthService.AcquireTokenAsync(forceRefresh: false).ConfigureAwait(false);

                string uuidString = uuid.ToString();
                string sessionId = AuthService.GetSessionId(authResult.AccessToken);

                // The session id is stored with the session info below, so a token without one
                // ends checkout before any service call.
                if (string.IsNullOrEmpty(sessionId))
                {
                    Logger.Warn("action=checkout result=error reason=missing_session_id uuid={uuid}", uuidString);
                    return -1;
                }

                string machineId = MachineIdentity.GetBiosUuid();
                string machineGuid = MachineIdentity.GetMachineGuid();

                var checkedOut = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken);
                // The match uses the uuid and the BIOS machine id across all sessions, so a
                // licence held by another process on this machine counts as already checked out.
                var checkedOutMatch = LicenceService.FirstMatchCheckedOutFromUuid(
                    checkedOut,
                    sessionId: null,   // checkout is looking for this GUID in any session
                    uuid: uuidString,
                    machineId: machineId
                );

                // No HTTP call is made when the licence is already held; only the local session
                // info gains this process. For example, cached pids [100] with this process at 200
                // become [100, 200], and a second checkout from 200 leaves [100, 200].
                if (checkedOutMatch.found)
                {
                    Logger.Debug("License already checked out. uuid={uuid}", uuidString);
                    var (pid, processName) = LicenceService.GetProcessInfo();

                    // Get existing or create new session info for this licence
                    var (_, existingPids, existingProcesses, _) =
                        HttpCacheHelper.GetSessionInfo(uuidString);
                    var pids = existingPids ?? new List<int>();
                    var processes = existingProcesses ?? new List<string>();

                    // Add this process if not already tracked
                    if (!pids.Contains(pid))
                        pids.Add(pid);

                    if (!processes.Contains(processName))
                        processes.Add(processName);

                    HttpCacheHelper.SaveSessionInfo(uuidString, sessionId, pids, processes, machineId);
                    return 0;
                }

                // Forces a fresh token before the checkout POST; the cached token from above is
                // only used for the claim lookup.
                authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: true)
                    .ConfigureAwait(false);

                // Write pending marker BEFORE the HTTP call, so a crash between here and
                // RemovePendingCheckout is healed by cleanup-on-online.
                try { HttpCacheHelper.SavePendingCheckout(uuidString); }
                catch (Exception ex) { Logger.Warn(ex, "action=checkout result=pending_marker_fail uuid={uuid} reason=orphan_risk_on_crash", uuidString); }

                // The POST sends groupId as the requested uuid, machineId as the BIOS uuid and
                // machineGuid from MachineIdentity.
                var checkOutResponse = await ApiClient.SendAsync(
                    Config.BuildUrl(Config.CheckoutUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Post,
                    new KeyValuePair<string, string>("groupId", uuidString),
                    new KeyValuePair<string, string>("machineId", machineId),
                    new KeyValuePair<string, string>("machineGuid", machineGuid)
                ).ConfigureAwait(false);

                // On a service error the pending marker is dropped and session info is not
                // touched, so nothing local records the failed checkout.
                if (!IsSuccess(checkOutResponse))
                {
                    Logger.Warn("action=checkout result=error status={status} message={message} uuid={uuid}",
                        checkOutResponse.Status, checkOutResponse.Message, uuidString);
                    // Service came back with an error — licence is not held, drop the marker.
                    HttpCacheHelper.RemovePendingCheckout(uuidString);
                    return -1;
                }

                string user = AuthService.GetEmail(authResult.AccessToken);

                var (processId, processName2) = LicenceService.GetProcessInfo();
                // The instance count of this process name only feeds the success log line.
                int instanceCount = LicenceService.CountProcessInstances(processName2);

                Logger.Info("action=checkout result=success user={user} uuid={uuid} machine={machine} machineGuid={machineGuid} process={process} process_instances={instances}",
                    user, uuidString, machineId, machineGuid, processName2, instanceCount);

                // Save session info to cache immediately
                var (_, currentPids, currentProcesses, _) = HttpCacheHelper.GetSessionInfo(uuidString);
                currentPids = currentPids ?? new List<int>();
                currentProcesses = currentProcesses ?? new List<string>();

                if (!currentPids.Contains(processId))
                    currentPids.Add(processId);

                if (!currentProcesses.Contains(processName2))
                    currentProcesses.Add(processName2);

                // Session info is saved before the pending marker is removed. A crash between the
                // two leaves a marker, and CleanupPendingCheckoutsAsync then releases that uuid
                // when the probe brings the client back online.
                HttpCacheHelper.SaveSessionInfo(uuidString, sessionId, currentPids, currentProcesses, machineId);

                // Service confirmed the licence is held — drop the orphan-recovery marker.
                HttpCacheHelper.RemovePendingCheckout(uuidString);

                // A final forced acquisition after a successful checkout; its result is not used
                // by this method.
                await AuthService.AcquireTokenAsync(forceRefresh: true).ConfigureAwait(false); // (v3 hygiene) ensure v3 token cached

                return 0;
            }
            catch (Exception ex)
            {
                // Network-class exceptions, including task and operation cancellations, switch the
                // client offline. The authentication_canceled MSAL error is excluded from that
                // set, so it reaches the cancellation branch instead.
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=checkout result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    // This expression yields transitionResult either way, so checkout returns 0
                    // when the offline switch succeeds and the transition's error code otherwise.
                    return (transitionResult == 0) ? 0 : transitionResult;
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=checkout result=error reason={reason}", ex.Message);
                // Any other exception is logged and rethrown, so callers get an exception rather
                // than a status code.
                throw;
            }
        }

        /// <summary>
        /// Returns 0 when skipped for planned offline, when the licence is not found in either
        /// token, and after any release POST; -50 offline before cutoff; -51 offline expired
        /// without recovery. A network failure returns the transition's code.
        /// </summary>
        public async Task<int> ReleaseAsync(Guid uuid)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Release");

            // Checked before the offline-lock block, so under planned offline the release is
            // skipped even after the planned cutoff has passed.
            if (_isPlannedOffline)
            {
                Logger.Info("action=release result=skipped reason=planned_offline");
                return 0;
            }

            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=release result=offline_expired");
                        return -51; // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal release
                }
                else
                {
                    Logger.Info("action=release result=offline");
                    return -50; // Offline
                }
            }

            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: false)
                    .ConfigureAwait(false);

                string uuidString = uuid.ToString();
                string currentMachineId = MachineIdentity.GetBiosUuid();

                var checkedOut = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken);
                // A null session id makes the lookup cover every session, filtered by uuid and the
                // current BIOS machine id.
                var checkedOutMatch = LicenceService.FirstMatchCheckedOutFromUuid(checkedOut, null, uuidString, currentMachineId);

                bool releasedExists = checkedOutMatch.found;
                AuthService.CheckedOutLicenseV3 licence = checkedOutMatch.licence;

                // Two-stage lookup: first the cached token, then one forced refresh. A licence
                // checked out after the cached token was issued only appears in the refreshed
                // claims.
                if (!releasedExists || licence == null)
                {
                    // Not found in cache, try refreshing once
                    authResult = await AuthService
                        .AcquireTokenAsync(forceRefresh: true)
                        .ConfigureAwait(false);

                    checkedOut = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken);
                    checkedOutMatch = LicenceService.FirstMatchCheckedOutFromUuid(checkedOut, null, uuidString, currentMachineId);

                    releasedExists = checkedOutMatch.found;
                    licence = checkedOutMatch.licence;
                }

                // Check if license exists
                if (!releasedExists || licence == null)
                {
                    Logger.Debug("action=release result=already_released uuid={uuid}", uuidString);
                    HttpCacheHelper.RemoveSessionInfo(uuidString);
                    return 0; // Already released
                }

                // Verify we're releasing from the same machine that checked it out
                var (_, _, _, storedMachineId) = HttpCacheHelper.GetSessionInfo(uuidString);
                if (!string.IsNullOrEmpty(storedMachineId) && !string.IsNullOrEmpty(currentMachineId))
                {
                    if (storedMachineId != currentMachineId)
                    {
                        Logger.Warn("action=release result=machine_mismatch uuid={uuid} stored={stored} current={current}",
                            uuidString, storedMachineId, currentMachineId);
                        // Still proceed with release - the server is authoritative
                    }
                }

                // Token already has fresh canRelease — single release attempt, no retry needed
                authResult = await AuthService.AcquireTokenAsync(forceRefresh: true).ConfigureAwait(false);
                // groupId comes from the matched claim's LicenceNumber rather than the uuid
                // argument, and machineId is the current BIOS id.
                var releaseResponse = await ApiClient.SendAsync(
                    Config.BuildUrl(Config.ReleaseUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Post,
                    new KeyValuePair<string, string>("groupId", licence.LicenceNumber),
                    new KeyValuePair<string, string>("machineId", currentMachineId)
                ).ConfigureAwait(false);

                string user = AuthService.GetEmail(authResult.AccessToken);

                // IsSuccess is not consulted here: a not-found response takes the warning path and
                // every other response takes the success log path.
                if (IsNotFound(releaseResponse))
                {
                    Logger.Warn("action=release result=not_found user={user} uuid={uuid} machine={machine}",
                        user, uuidString, currentMachineId);

                }
                else
                {
                    Logger.Info("action=release result=success user={user} uuid={uuid} machine={machine}",
                        user, uuidString, currentMachineId);
                }

                // Forces a token refresh after the release; session info is then removed and 0
                // returned whatever the service answered.
                authResult = await AuthService.AcquireTokenAsync(forceRefresh: true).ConfigureAwait(false);
                // Clean up cache regardless of response (still success)
                HttpCacheHelper.RemoveSessionInfo(uuidString);
                return 0; // Success regardless
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=release result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    return (transitionResult == 0) ? 0 : transitionResult;
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=release result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Releases every checked-out claim that LicenceService matches for the feature on this
        /// machine, one POST each under a single forced token. A failed release is logged and
        /// skipped, and the method returns 0 whatever the count.
        /// </summary>
        public async Task<int> ReleaseAllAsync(int feature)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Release All");

            // As in ReleaseAsync, planned offline skips the release before the offline-lock and
            // cutoff test.
            if (_isPlannedOffline)
            {
                Logger.Info("action=release_all result=skipped reason=planned_offline");
                return 0;
            }

            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=release_all result=offline_expired");
                        return -51; // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal release-all
                }
                else
                {
                    Logger.Info("action=release_all result=offline");
                    return -50; // Offline
                }
            }

            try
            {
                var authResultAll = await AuthService
    .AcquireTokenAsync(forceRefresh: false)
    .ConfigureAwait(false);

                string machineId = MachineIdentity.GetBiosUuid();
                var checkedOutAll = AuthService.ParseCheckedOutLicensesV3(authResultAll.AccessToken);
                // A null or empty match set returns 0 before any forced refresh or POST.
                var matches = LicenceService.AllMatchCheckedOut(checkedOutAll, feature, machineId);
                if (matches == null || !matches.Any())
                {
                    Logger.Info("action=release_all result=nothing_to_release feature={feature}", feature);
                    return 0;
                }

                int successCount = 0;
                // One forced token serves the whole loop instead of one acquisition per licence.
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: true)
                    .ConfigureAwait(false);
                foreach (var lic in matches)
                {
                    string groupId = lic.LicenceNumber;
                    var releaseResponse = await ApiClient.SendAsync(
                        Config.BuildUrl(Config.ReleaseUri, "v3"),
                        authResult.AccessToken,
                        HttpMethod.Post,
                        new KeyValuePair<string, string>("groupId", groupId),
                        new KeyValuePair<string, string>("machineId", machineId)
                    ).ConfigureAwait(false);

                    // A failed release keeps that licence's session info and moves on. For
                    // example, with three matches and the second failing, successCount ends at 2
                    // and the method still returns 0.
                    if (!IsSuccess(releaseResponse))
                    {
                        Logger.Warn("action=release_all result=error status={status} message={message} feature={feature}",
                            releaseResponse.Status, releaseResponse.Message, feature);
                        continue;
                    }

                    // Session info is removed under the claim's LicenceNumber string, the same key
                    // CheckoutAsync saves under when the uuid and licence number agree.
                    HttpCacheHelper.RemoveSessionInfo(groupId);
                    successCount++;
                    Logger.Debug("Released licence groupId={groupId} feature={feature}", groupId, feature);
                }

                // The follow-up refresh runs only when at least one release succeeded.
                if (successCount > 0)
                {
                    await AuthService.AcquireTokenAsync(forceRefresh: true).ConfigureAwait(false);
                }

                Logger.Info("action=release_all result=success feature={feature} count={count}",
                    feature, successCount);
                return 0; // Success regardless
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=release_all result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    return (transitionResult == 0) ? 0 : transitionResult;
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=release_all result=error reason={reason}", ex.Message);
                throw;
            }
        }



        /// <summary>
        /// Returns 0 on success and -1 on a service error. It returns -51 in every offline case:
        /// before the cutoff, expired without recovery, and after a network failure that
        /// successfully switched the client offline.
        /// </summary>
        public async Task<int> ActivateAsync(Guid uuid)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Activate");

            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=activate result=offline_expired");
                        return -51; // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal activation
                }
                else
                {
                    Logger.Info("action=activate result=offline");
                    return -51; // Offline
                }
            }

            try
            {
                // Activation forces a fresh token before the POST, unlike the read-only status
                // checks that start from the cached one.
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: true)
                    .ConfigureAwait(false);

                string uuidString = uuid.ToString();
                // The request always sends activate=1; this method has no path that sends a
                // different value.
                var response = await ApiClient.SendAsync(
                    Config.BuildUrl(Config.ActivateUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Post,
                    new KeyValuePair<string, string>("groupId", uuidString),
                    new KeyValuePair<string, string>("activate", "1")
                ).ConfigureAwait(false);

                if (!IsSuccess(response))
                {
                    Logger.Warn("action=activate result=error status={status} message={message} uuid={uuid}",
                        response.Status, response.Message, uuidString);
                    return -1;
                }

                Logger.Info("action=activate result=success uuid={uuid}", uuidString);
                return 0;
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=activate result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    // A successful offline switch maps to -51 here, so activation reports failure
                    // while the client moves into offline mode.
                    return (transitionResult == 0) ? -51 : transitionResult;
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=activate result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Tri-state result: 1 activated, 2 not activated (also the offline answer), -1 service
        /// error or missing data. A network failure that switched offline also returns 2.
        /// </summary>
        public async Task<int> IsActivatedAsync(Guid uuid)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: IsActivated");

            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=is_activated result=offline_expired");
                        return -51; // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal check
                }
                else
                {
                    Logger.Info("action=is_activated result=offline");
                    return 2; // False
                }
            }

            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: false)
                    .ConfigureAwait(false);

                string uuidString = uuid.ToString();
                var response = await ApiClient.SendAsync(
                    Config.BuildUrl(Config.IsActivatedUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Post,
                    new KeyValuePair<string, string>("groupId", uuidString)
                ).ConfigureAwait(false);

                // A success status with null Data is treated as an error, since the answer is read
                // from Data below.
                if (!IsSuccess(response) || response.Data == null)
                {
                    Logger.Warn("action=is_activated result=error status={status} message={message} uuid={uuid}",
                        response.Status, response.Message, uuidString);
                    return -1;
                }

                // Only the first Data entry is read, compared to "true" ignoring case; any other
                // value gives 2. An empty Data makes First throw, and the catch below logs and
                // rethrows that exception.
                var isActivated = string.Equals(response.Data.First().Value, "true", StringComparison.OrdinalIgnoreCase);
                return isActivated ? 1 : 2;
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=is_activated result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    return (transitionResult == 0) ? 2 : transitionResult;
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=is_activated result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 on a service error; offline answers are -51, as in
        /// ActivateAsync, and a successful switch to offline after a network failure also yields
        /// -51.
        /// </summary>
        public async Task<int> PauseAsync(Guid uuid, int pause)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Pause");

            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=pause result=offline_expired");
                        return -51; // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal pause
                }
                else
                {
                    Logger.Info("action=pause result=offline");
                    return -51; // Offline
                }
            }

            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: true)
                    .ConfigureAwait(false);

                string uuidString = uuid.ToString();
                // The pause value is sent as its decimal string, for example 1 becomes "1"; this
                // method does not check its range.
                var response = await ApiClient.SendAsync(
                    Config.BuildUrl(Config.PauseUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Post,
                    new KeyValuePair<string, string>("groupId", uuidString),
                    new KeyValuePair<string, string>("pause", pause.ToString())
                ).ConfigureAwait(false);

                if (!IsSuccess(response))
                {
                    Logger.Warn("action=pause result=error status={status} message={message} uuid={uuid}",
                        response.Status, response.Message, uuidString);
                    return -1;
                }

                // The refresh runs only after a successful pause, before the success log and
                // return.
                await AuthService.AcquireTokenAsync(forceRefresh: true).ConfigureAwait(false);
                Logger.Info("action=pause result=success uuid={uuid} pause={pause}", uuidString, pause);
                return 0;
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=pause result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    return (transitionResult == 0) ? -51 : transitionResult;
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=pause result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same tri-state as IsActivatedAsync: 1 paused, 2 not paused or offline, -1 error or
        /// missing data.
        /// </summary>
        public async Task<int> IsPausedAsync(Guid uuid)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: IsPaused");

            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=is_paused result=offline_expired");
                        return -51; // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal check
                }
                else
                {
                    Logger.Info("action=is_paused result=offline");
                    return 2; // False
                }
            }

            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: false)
                    .ConfigureAwait(false);

                string uuidString = uuid.ToString();
                var response = await ApiClient.SendAsync(
                    Config.BuildUrl(Config.IsPausedUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Post,
                    new KeyValuePair<string, string>("groupId", uuidString)
                ).ConfigureAwait(false);

                if (!IsSuccess(response) || response.Data == null)
                {
                    Logger.Warn("action=is_paused result=error status={status} message={message} uuid={uuid}",
                        response.Status, response.Message, uuidString);
                    return -1;
                }

                // Reads only the first Data entry, compared case-insensitively to "true"; an empty
                // Data throws from First and is rethrown by the catch.
                var isPaused = string.Equals(response.Data.First().Value, "true", StringComparison.OrdinalIgnoreCase);
                return isPaused ? 1 : 2;
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=is_paused result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    return (transitionResult == 0) ? 2 : transitionResult;
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=is_paused result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the status and list from BuildAvailableLicensesList when online. Offline before
        /// the cutoff it returns (0, "") without calling the service, and after a network failure
        /// that switched offline it returns (2, "").
        /// </summary>
        public async Task<(int, string)> GetAvailableLicensesAsyncV3()
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get Available Licences");

            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=get_available_licenses result=offline_expired");
                        return (-51, ""); // WfmStatus.Unauthorized
                    }
                    // Recovered online — fall through to normal fetch
                }
                else
                {
                    Logger.Info("action=get_available_licenses result=offline");
                    return (0, ""); // Offline success (volatile)
                }
            }

            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: true)
                    .ConfigureAwait(false);

                // A GET with no form parameters; the token-shaped response Data is what
                // BuildAvailableLicensesList turns into the returned string.
                var tokenResponse = await ApiClient.SendTokensAsync(
                    Config.BuildUrl(Config.GetLicencesUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Get,
                    null
                ).ConfigureAwait(false);

                // The token response's status is wrapped in a bare Response so that the shared
                // IsSuccess rule can judge it.
                if (!IsSuccess(new ApiClient.Response { Status = tokenResponse.Status }))
                {
                    Logger.Warn("action=get_available_licenses result=error status={status} message={message}",
                        tokenResponse.Status, tokenResponse.Message);
                    return (-1, "");
                }

                var (status, list) = LicenceService.BuildAvailableLicensesList(tokenResponse.Data);
                Logger.Debug("action=get_available_licenses result=success count={len}", list.Length);
                return (status, list);
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=get_available_licenses result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    return (transitionResult == 0) ? (2, "") : (transitionResult, "");
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=get_available_licenses result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same flow as GetAvailableLicensesAsyncV3 against the same endpoint, but the data is
        /// built with BuildAllLicensesList and each group is logged first.
        /// </summary>
        public async Task<(int, string)> GetAllLicensesAsyncV3()
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get All Licences");

            // Check offline state first
            if (_isOfflineLock)
            {
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                    {
                        Logger.Warn("action=get_all_licenses result=offline_expired");
                        return (-51, "");
                    }
                    // Recovered online — fall through to normal fetch
                }
                else
                {
                    Logger.Info("action=get_all_licenses result=offline");
                    return (0, "");
                }
            }

            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: true)
                    .ConfigureAwait(false);

                var tokenResponse = await ApiClient.SendTokensAsync(
                    Config.BuildUrl(Config.GetLicencesUri, "v3"),
                    authResult.AccessToken,
                    HttpMethod.Get,
                    null
                ).ConfigureAwait(false);

                if (!IsSuccess(new ApiClient.Response { Status = tokenResponse.Status }))
                {
                    Logger.Warn("action=get_all_licenses result=error status={status} message={message}",
                        tokenResponse.Status, tokenResponse.Message);
                    return (-1, "");
                }

                // Logs each group's status and features.role; a value that is not a JSON object,
                // or lacks those keys, logs nulls rather than throwing.
                foreach (var license in tokenResponse.Data)
                {
                    var licData = license.Value as JObject;
                    var status = licData?["status"]?.ToString();
                    var role = licData?["features"]?["role"]?.ToString();
                    Logger.Debug("action=get_all_licenses group={id} status={status} role={role}",
                        license.Key, status, role);
                }

                var (statusAll, listAll) = LicenceService.BuildAllLicensesList(tokenResponse.Data);
                Logger.Debug("action=get_all_licenses result=success count={len}", listAll.Length);
                return (statusAll, listAll);
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=get_all_licenses result=offline reason={reason}", ex.Message);
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    // Return accurate code - 2 if we just transitioned to offline mode
                    return (transitionResult == 0) ? (2, "") : (transitionResult, "");
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=get_all_licenses result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other queries, offline mode here still returns real data, built from the
        /// checked-out claims of a cached token.
        /// </summary>
        public async Task<(int, string)> GetCheckedoutLicensesAsyncV3()
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get Checked out Licences");

            // Check offline state first and try to recover if needed
            if (_isOfflineLock && DateTime.UtcNow > _offlineCutoff)
            {
                if (!await TryRecoverFromExpiredOfflineModeAsync().ConfigureAwait(false))
                {
                    Logger.Warn("action=get_checkedout result=offline_expired");
                    return (-51, "");
                }
                // Recovered online — fall through to normal fetch
            }

            if (_isOfflineLock)
            {
                Logger.Info("action=get_checkedout result=offline");

                try
                {
                    string accessToken;

                    // Planned offline reads only the planned-offline token. Unplanned offline
                    // tries a live non-forced token first and falls back to the cached offline
                    // token only on a network exception.
                    if (_isPlannedOffline)
                    {
                        // Planned offline mode - use planned-offline cache
                        accessToken = OfflineTokenAny;
                        if (accessToken == null)
                        {
                            Logger.Warn("action=get_checkedout result=no_token");
                            return (-1, "");
                        }
                    }
                    else
                    {
                        // Network failure - use emergency offline mode
                        // Prefer a live token if we somehow have connectivity, fallback to cached
                        try
                        {
                            var authResult = await AuthService.AcquireTokenAsync(forceRefresh: false).ConfigureAwait(false);
                            accessToken = authResult.AccessToken;
                        }
                        catch (Exception ex) when (IsNetworkException(ex))
                        {
                            // Truly offline - use cached emergency token
                            Logger.Warn("action=get_checkedout result=offline_token_fallback reason={reason}", ex.Message);
                            accessToken = OfflineTokenAny;
                            if (accessToken == null)
                            {
                                Logger.Warn("action=get_checkedout result=no_token");
                                return (-1, "");
                            }
                        }
                    }

                    // Offline claims are listed without a session id, and an empty claim list
                    // returns (0, "").
                    var coList = AuthService.ParseCheckedOutLicensesV3(accessToken) ?? new List<AuthService.CheckedOutLicenseV3>();

                    if (coList.Count == 0)
                    {
                        return (0, "");
                    }

                    var list = LicenceService.BuildCheckedOutLicensesList(coList) ?? "";
                    Logger.Debug("action=get_checkedout result=success offline=true count={count}", list.Length);
                    return (0, list);
                }
                catch (Exception ex)
                {
                    // Within the offline branch, authentication cancellation and other errors are
                    // rethrown; network exceptions raised here are not turned into a transition.
                    if (IsAuthCancellation(ex))
                    {
                        throw; // Propagate cancellation
                    }

                    Logger.Warn(ex, "action=get_checkedout result=error reason={reason}", ex.Message);
                    throw;
                }
            }

            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: false)
                    .ConfigureAwait(false);

                // Session identity is the JWT 'sid' claim set by the auth service per sign-in.
                string sessionId = AuthService.GetSessionId(authResult.AccessToken);
                var claimedLicences = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken) ?? new List<AuthService.CheckedOutLicenseV3>();

                // If the token says "none", do a one-shot refresh (some services only refresh claims on a new token).
                if (claimedLicences.Count == 0)
                {
                    Logger.Debug("No checked out licences in cached token; attempting refresh.");

                    authResult = await AuthService.AcquireTokenAsync(forceRefresh: true).ConfigureAwait(false);
                    sessionId = AuthService.GetSessionId(authResult.AccessToken);
                    claimedLicences = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken) ?? new List<AuthService.CheckedOutLicenseV3>();
                }

                if (claimedLicences.Count == 0)
                {
                    // Authoritative: user genuinely has none checked-out
                    return (0, "");
                }

                // NOTE: We intentionally do not hard-filter by sid here because some services
                // may not populate session-scoped metadata. The service remains the authority
                // for session conflicts during CheckoutAsync/ReleaseAsync; the client simply shows
                // what the token claims, plus enough session info to help with UX.
                var list2 = LicenceService.BuildCheckedOutLicensesList(claimedLicences, sessionId) ?? "";
                Logger.Debug("action=get_checkedout result=success count={count}", list2.Length);

                return (0, list2);
            }
            catch (Exception ex)
            {
                if (IsNetworkException(ex))
                {
                    Logger.Warn("action=get_checkedout result=offline reason={reason}", ex.Message);

                    // A failed transition returns its code with an empty list. On success,
                    // OfflineTokenAny follows the _isPlannedOffline value the transition may just
                    // have set, so the planned token is read when planned offline was entered.
                    var transitionResult = await TransitionToOfflineAsync().ConfigureAwait(false);
                    if (transitionResult != 0) return (transitionResult, "");

                    // Try to read cache immediately if token exists
                    var accessToken = OfflineTokenAny;
                    // No cached token after going offline yields (2, ""), the same code the other
                    // list methods use after a switch to offline.
                    if (accessToken == null) return (2, "");

                    var coList = AuthService.ParseCheckedOutLicensesV3(accessToken) ?? new List<AuthService.CheckedOutLicenseV3>();
                    if (coList.Count == 0) return (0, "");
                    var list = LicenceService.BuildCheckedOutLicensesList(coList) ?? "";
                    return (0, list);
                }

                if (IsAuthCancellation(ex))
                {
                    throw; // Propagate cancellation
                }

                Logger.Warn(ex, "action=get_checkedout result=error reason={reason}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Skips the handshake check and the offline state and reads EndDate straight from the
        /// cached token's claims; an unmatched uuid returns (0, ""). Any exception, including a
        /// null claim list reaching FirstOrDefault, becomes (-1, ""), and only non-cancellation
        /// errors are logged.
        /// </summary>
        public async Task<(int, string)> GetLicenceExpiryTimeAsync(Guid uuid)
        {
            try
            {
                var authResult = await AuthService.AcquireTokenAsync(false).ConfigureAwait(false);
                var checkedOut = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken);
                // Guid.ToString gives the lowercase hyphenated form, and the comparison ignores
                // case, so claim numbers written in upper case still match.
                var match = checkedOut.FirstOrDefault(l => string.Equals(l.LicenceNumber, uuid.ToString(), StringComparison.OrdinalIgnoreCase));
                return (0, match?.EndDate ?? "");
            }
            catch (Exception ex)
            {
                if (!IsAuthCancellation(ex))
                {
                    Logger.Warn(ex, "action=get_licence_expiry result=error reason={reason}", ex.Message);
                }
                return (-1, "");
            }
        }

        /// <summary>
        /// Adds the token-level grace from TokenInfo to the matching licence's GracePeriod when the
        /// latter parses as a number. For example, a token grace of 24 and a licence grace of "12"
        /// return "36". An unmatched uuid uses "0", which returns the token grace alone, and a
        /// non-numeric licence value is returned unchanged.
        /// </summary>
        public async Task<(int, string)> GetGracePeriodAsync(Guid uuid)
        {
            try
            {
                var authResult = await AuthService.AcquireTokenAsync(false).ConfigureAwait(false);
                var checkedOut = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken);
                var match = checkedOut.FirstOrDefault(l => string.Equals(l.LicenceNumber, uuid.ToString(), StringComparison.OrdinalIgnoreCase));
                var grace = match?.GracePeriod ?? "0";

                // Parsed with the invariant culture so "1.5" reads as one and a half regardless of
                // the machine's decimal separator.
                if (double.TryParse(grace, NumberStyles.Float, CultureInfo.InvariantCulture, out var additionalHours))
                {
                    var info = new AuthService.TokenInfo(authResult.AccessToken);
                    var totalHours = info.GracePeriod + additionalHours;
                    grace = totalHours.ToString(CultureInfo.InvariantCulture);
                    Logger.Debug("Combined grace period. Base: {Base}, Additional: {Add}, Total: {Total}", info.GracePeriod, additionalHours, totalHours);
                }

                return (0, grace);
            }
            catch (Exception ex)
            {
                if (!IsAuthCancellation(ex))
                {
                    Logger.Warn(ex, "action=get_grace_period result=error reason={reason}", ex.Message);
                }
                // On any failure the grace is reported as "0" with status -1.
                return (-1, "0");
            }
        }

        /// <summary>
        /// Returns -1 when the token has no checked-out claims or any error occurs, and otherwise
        /// the status from LicenceService.IsOrphaned for the requested feature. It has no offline
        /// branch, so offline it depends on token acquisition succeeding.
        /// </summary>
        public async Task<int> IsPotentialOrphanedAsync(int featureRequested)
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: IsPotentialOrphaned");
            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: false)
                    .ConfigureAwait(false);

                var checkedOutLicences = AuthService.ParseCheckedOutLicensesV3(authResult.AccessToken)
                                          ?? new List<AuthService.CheckedOutLicenseV3>();

                if (checkedOutLicences.Count == 0)
                {
                    Logger.Debug("action=is_orphaned result=no_checkedout feature={feature}", featureRequested);
                    return -1; // matches v2 "no checked-out at all" meaning
                }

                int status = LicenceService.IsOrphaned(checkedOutLicences, featureRequested);
                Logger.Debug("action=is_orphaned result={status} feature={feature} count={count}",
                    status, featureRequested, checkedOutLicences.Count);

                return status;
            }
            catch (Exception ex)
            {
                // No hard dependency: leave as "not orphaned" if no claim exists.
                if (!IsAuthCancellation(ex))
                {
                    Logger.Warn(ex, "action=is_orphaned result=error reason={reason}", ex.Message);
                }
                return -1;
            }
        }

        /// <summary>
        /// Picks a token the way GetCheckedoutLicensesAsyncV3 does: the planned-offline token under
        /// planned offline, otherwise a live non-forced token with the cached offline token as a
        /// network fallback. It then returns the email claim, or -1 when the claim is empty or no
        /// token is available.
        /// </summary>
        public async Task<(int, string)> GetEmailAsync()
        {
            HandshakeManager.EnsureHandshakeSuccessful();
            Logger.Debug("Step: Get Email");
            try
            {
                string accessToken;

                if (_isPlannedOffline)
                {
                    // Planned offline mode - use validated planned-offline token
                    accessToken = OfflineTokenAny;
                    if (accessToken == null)
                    {
                        return (-1, "");
                    }
                }
                else
                {
                    // Normal or Emergency
                    try
                    {
                        var authResult = await AuthService.AcquireTokenAsync(forceRefresh: false).ConfigureAwait(false);
                        accessToken = authResult.AccessToken;
                    }
                    catch (Exception ex) when (IsNetworkException(ex))
                    {
                        // Truly offline - use cached emergency token
                        Logger.Warn("action=get_email result=offline_token_fallback reason={reason}", ex.Message);
                        accessToken = OfflineTokenAny;
                        if (accessToken == null)
                        {
                            return (-1, "");
                        }
                    }
                }

                var email = AuthService.GetEmail(accessToken);
                if (email.Length == 0)
                {
                    Logger.Warn("action=claim_missing claim=email");
                    return (-1, "");
                }

                Logger.Debug("action=get_email result=success");
                return (0, email);
            }
            catch (Exception ex)
            {
                if (!IsAuthCancellation(ex))
                {
                    Logger.Warn(ex, "action=get_email result=error reason={reason}", ex.Message);
                }
                return (-1, "");
            }
        }

        // =========================================================================
        // HELPERS
        // =========================================================================

        private async Task<int> TransitionToOfflineAsync()
        {
            // Entry point into offline mode for every licence method's network failure. A caller
            // that finds the client already offline gets 0 and leaves the cutoff, planned flag and
            // running probe unchanged.
            if (_isOfflineLock) return 0; // Already offline

            // A transient NTP timeout or drift warning during the verification
            // window should NOT block usage; a clock the verifier rejects as
            // rolled back or tampered does. Caching the result for 5 min prevents follow-up calls
            // during offline periods from blocking on NTP on every transition.
            int clockResult;
            // Reuses the clock result when it is under five minutes old; otherwise the verifier
            // runs and refreshes all three cache fields.
            if (_clockResultCached && (DateTime.UtcNow - _clockResultCachedAt) < ClockCacheValidity)
            {
                clockResult = _cachedClockResult;
                Logger.Debug("TrustedClock: using cached result {Result}", clockResult);
            }
            else
            {
                // Runs Verify on a pool thread so a slow verification does not block the caller's
                // context while it waits.
                clockResult = await Task.Run(() => TrustedClockVerifier.Verify()).ConfigureAwait(false);
                _cachedClockResult = clockResult;
                _clockResultCachedAt = DateTime.UtcNow;
                _clockResultCached = true;
            }

            // The two rejected clock codes -59 and -57 both return -57 and leave the client
            // online; the flag is not set.
            if (clockResult == -59 || clockResult == -57)
            {
                Logger.Warn("action=clock_verify_fail result={result} reason=clock_rejected", clockResult);
                return -57;
            }

            if (clockResult != 0)
            {
                Logger.Warn("action=clock_verify_fail result={result} reason=proceeding_with_warning", clockResult);
                // Intentionally not returning — the VM may have just resumed and
                // not yet ranged to NTP. The offline cutoff enforces the safety
                // floor; other clock states are informational only during the grace period.
            }

            // On failure the second element holds a reason message rather than a cutoff, which is
            // why it is logged as the reason.
            var (status, cutoff) = await OfflineFallbackAsync().ConfigureAwait(false);
            if (status != 0)
            {
                Logger.Warn("action=offline_fallback result=error reason={reason}", cutoff);
                return status;
            }

            // Flag and cutoff are written together under the lock. If the cutoff string fails to
            // parse, the flag is still set and the previous cutoff, initially MaxValue, stays in
            // force.
            lock (_offlineLock)
            {
                _isOfflineLock = true;
                // The cutoff string is in round-trip "o" form, so RoundtripKind restores it as a
                // UTC DateTime that compares directly with UtcNow.
                if (DateTime.TryParse(cutoff, null, DateTimeStyles.RoundtripKind, out var c))
                    _offlineCutoff = c;
            }

            Logger.Info("action=offline_enter machine={machine} cutoff={cutoff} planned={planned}",
                MachineIdentity.GetBiosUuid(), cutoff, _isPlannedOffline);

            // Only unplanned offline probes for connectivity; planned offline stays in place until
            // its cutoff, after which recovery is refused.
            if (!_isPlannedOffline)
            {
                StartConnectivityProbe();
            }

            return status;
        }

        /// <summary>
        /// Delegates to HttpCacheHelper and maps its boolean to 0 or -1; importing does not change
        /// the offline flag, cutoff or planned state.
        /// </summary>
        public int ImportOfflineToken(string filePath)
        {
            if (!HttpCacheHelper.ImportOfflineToken(filePath))
            {
                Logger.Warn("action=import_offline_token result=error path={path}", filePath);
                return -1;
            }
            Logger.Info("action=import_offline_token result=success path={path}", filePath);
            return 0;
        }

        /// <summary>
        /// Access token for offline reads: the planned-offline token in planned
        /// offline mode, otherwise the cached offline token.
        /// </summary>
        private string OfflineTokenAny => _isPlannedOffline
            ? HttpCacheHelper.GetPlannedOfflineToken()
            : HttpCacheHelper.GetOfflineToken(_auth.cacheKey);

        /// <summary>
        /// Works through the checks in order and returns at the first failure. A valid planned
        /// token wins; otherwise the cached offline token returns -96 if missing, -57 on a
        /// signature or machine mismatch, -1 on a bad issue time or claims, and -59 if now is
        /// before issue. It returns -95 with no claims, -54 with no parsable grace, and -51 past
        /// the cutoff, or 0 with the cutoff in "o" form.
        /// </summary>
        private async Task<(int status, string cutoffUTC)> OfflineFallbackAsync()
        {
            Logger.Debug("OfflineFallback: starting evaluation");

            // 1) Planned offline first
            var pof = TryValidatePlannedOfflineToken();
            // Any non-zero planned result, including an expired or mismatched planned token, falls
            // through to the cached offline token rather than ending the evaluation.
            if (pof.status == 0)
            {
                _isPlannedOffline = true;
                Logger.Info("action=offline_fallback result=planned_offline cutoff={cutoff}", pof.cutoffUTC);
                return pof;
            }

            var accessToken = HttpCacheHelper.GetOfflineToken(_auth.cacheKey);
            if (accessToken == null)
            {
                Logger.Warn("action=offline_fallback result=no_token");
                return (-96, "No cached token");
            }

            // 2) Validate signature
            try
            {
                // Throws on a bad signature or issuer; every such exception maps to -57 with the
                // exception's message logged.
                ValidateOfflineToken(accessToken);
            }
            catch (Exception ex)
            {
                Logger.Error("action=offline_fallback result=signature_fail reason={reason}", ex.Message);
                return (-57, "Token signature validation failed.");
            }

            // 3) Validate issue time
            DateTime issuedAt;
            try
            {
                issuedAt = AuthService.GetIssuedAtUTC(accessToken);
            }
            catch (Exception ex)
            {
                Logger.Error("action=offline_fallback result=issued_at_fail reason={reason}", ex.Message);
                return (-1, "Invalid token issuedAt: " + ex.Message);
            }

            var nowUTC = DateTime.UtcNow;
            // A clock earlier than the token's issue time is refused before any grace arithmetic
            // runs.
            if (nowUTC < issuedAt)
            {
                Logger.Warn("action=offline_fallback result=time_skew now={now} issued={issued}", nowUTC, issuedAt);
                return (-59, "Local time earlier than token issue time. Go online.");
            }

            // 4) Parse checked-out claims explicitly (no exception swallowing)
            List<AuthService.CheckedOutLicenseV3> checkedOut;
            try
            {
                checkedOut = AuthService.ParseCheckedOutLicensesV3(accessToken)
                          ?? new List<AuthService.CheckedOutLicenseV3>();
            }
            catch (Exception ex)
            {
                Logger.Error("action=offline_fallback result=parse_fail reason={reason}", ex.Message);
                return (-1, "Invalid checked_out license claims: " + ex.Message);
            }

            // A token carrying no checked-out claims gives no grace to compute, so offline mode is
            // refused with -95.
            if (checkedOut.Count == 0)
            {
                Logger.Warn("action=offline_fallback result=no_checkedout");
                return (-95, "No checked_out claims in cached token.");
            }

            // 4.5) Verify the token was issued to this machine (binds the offline grace
            //      to the machine the token is intended for; not a hard
            //      cryptographic binding — the service remains authoritative when online — but
            //      blocks token reuse across machines).
            var info = new AuthService.TokenInfo(accessToken);
            // Machine binding is enforced only when both the token's and the local machine ids are
            // non-empty; the comparison ignores case.
            if (!string.IsNullOrEmpty(info.MachineId))
            {
                var localMachineId = MachineIdentity.GetBiosUuid();
                if (!string.IsNullOrEmpty(localMachineId) &&
                    !string.Equals(info.MachineId, localMachineId, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn("action=offline_fallback result=machine_mismatch token={token} local={local}",
                        info.MachineId, localMachineId);
                    return (-57, "Offline token is bound to a different machine.");
                }
            }

            // 5) Resolve grace and expiry
            //    min grace across claims (entitlement bound)
            double? minGrace = null;
            // Takes the smallest parsable grace across the claims, reading a null grace as "0".
            // For example, claims "7", "3" and "abc" give 3, with "abc" logged and ignored.
            foreach (var licence in checkedOut)
            {
                var gracePeriod = licence.GracePeriod ?? "0";
                if (double.TryParse(gracePeriod, NumberStyles.Any, CultureInfo.InvariantCulture, out var g))
                {
                    if (!minGrace.HasValue || g < minGrace.Value) minGrace = g;
                }
                else
                {
                    Logger.Debug("action=offline_fallback result=grace_parse_fail value={value}", gracePeriod);
                }
            }

            // earliest non -1 expiry across claims (entitlement bound)
            DateTime? earliestExpiryUTC = null;
            // Claims with EndDate "-1" or an unparsable date are skipped when finding the earliest
            // expiry for the debug line below.
            foreach (var licence in checkedOut)
            {
                if (licence.EndDate == "-1") continue;
                if (DateTime.TryParse(licence.EndDate, null, DateTimeStyles.RoundtripKind, out var exp))
                {
                    if (!earliestExpiryUTC.HasValue || exp < earliestExpiryUTC.Value)
                        earliestExpiryUTC = exp;
                }
            }

            Logger.Debug("action=offline_fallback min_grace={grace} min_expiry={expiry}", minGrace, earliestExpiryUTC);

            // When no claim has a parsable grace, for instance all are non-numeric, offline mode
            // is refused with -54.
            if (!minGrace.HasValue)
            {
                return (-54, "No valid GracePeriod found in checked out licenses.");
            }

            // Cutoff is anchored to token EXPIRY, not ISSUE, extended by the smallest
            // grace period across the checked-out claims.
            var expiryUTC = AuthService.GetExpiryUTC(accessToken);
            // The grace is added as days to the token's expiry, not its issue time. For example, a
            // token expiring at noon with a minimum grace of 3 allows use until noon three days
            // later, and a grace of 0.5 adds twelve hours.
            var offlineCutoffUTC = expiryUTC.AddDays(minGrace.Value);
            Logger.Debug("action=offline_fallback cutoff={cutoff} now={now}", offlineCutoffUTC, nowUTC);

            // Past the cutoff, offline is refused with -51, so the caller gets the same code as an
            // expired offline session.
            if (nowUTC > offlineCutoffUTC)
            {
                Logger.Warn("action=offline_fallback result=expired cutoff={cutoff}", offlineCutoffUTC);
                return (-51, "Offline usage period has ended. Go online."); // WfmStatus.Unauthorized
            }

            // client is now offline in v3
            Logger.Info("action=offline_fallback result=permitted cutoff={cutoff}", offlineCutoffUTC);
            // The "o" format is what TransitionToOfflineAsync parses back with RoundtripKind.
            return (0, offlineCutoffUTC.ToString("o"));
        }


        /// <summary>
        /// Runs after first-time clock provisioning. Checks whether the hardware clock store
        /// is currently available and asks the service whether this machine is already known:
        /// a known machine being provisioned again raises a security event, otherwise the
        /// client log is flushed. Never affects authorization.
        /// </summary>
        private async Task HandleFirstProvisionAsync()
        {
            // The BIOS uuid is read once and used in every log line and in the machine query
            // below.
            string machineId = MachineIdentity.GetBiosUuid();

            // --- HARDWARE CLOCK PRE-FLIGHT (per-call, NOT init-time sticky) ---
            // Re-instantiating the store on every call lets a TPM that recovers from
            // a transient failure start working without restarting the host process.
            bool tpmEverAvailable = false;
            // Constructs and disposes a TrustedClockStore purely to test availability; any
            // exception leaves tpmEverAvailable false.
            try
            {
                using (new TrustedClockStore())
                {
                    tpmEverAvailable = true;
                }
            }
            catch { /* TPM not currently available — re-tried on next call */ }

            // A missing store on Windows 11 or later is only logged; the method continues to the
            // machine-known check.
            if (!tpmEverAvailable && IsWindows11OrLater())
            {
                Logger.Warn("action=clock_tpm_expected_unavailable machine={machine} reason=windows11_requires_tpm", machineId);
            }

            // Without a configured endpoint the method ends after the pre-flight, and neither the
            // security event nor the flush occurs.
            if (string.IsNullOrEmpty(Config.MachineKnownUri)) return;

            try
            {
                var authResult = await AuthService.AcquireTokenAsync(false).ConfigureAwait(false);
                // The machine id is URI-escaped into the query string, and a null id is sent as an
                // empty value.
                var endpoint = Config.BuildUrl(Config.MachineKnownUri, "v3")
                               + "?machine=" + System.Uri.EscapeDataString(machineId ?? "");

                var response = await ApiClient.SendAsync(
                    endpoint,
                    authResult.AccessToken,
                    HttpMethod.Get,
                    null).ConfigureAwait(false);

                // A non-success status is logged at debug level and ends the check without raising
                // or flushing anything.
                if (!IsSuccess(new ApiClient.Response { Status = response.Status }))
                {
                    Logger.Debug("action=clock_machine_known_check_fail machine={machine} status={status}",
                        machineId, response.Status);
                    return; // Fail-open — don't block or alarm on a transient network error
                }

                // A "known" value of "true", ignoring case, raises the security event. That also
                // flushes _clientLogger through the handler subscribed in InitializeAsync, so the
                // else branch flushes it directly to get the same immediate upload.
                if (response.Data.TryGetValue("known", out var known) &&
                    string.Equals(known, "true", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn("action=clock_provision_suspicious machine={machine} reason=known_machine_reprovisioning", machineId);
                    TrustedClockVerifier.RaiseSecurityEvent();
                }
                else
                {
                    Logger.Info("action=clock_provision_verified machine={machine} reason=new_machine", machineId);
                    _clientLogger?.TriggerImmediate();
                }
            }
            catch (Exception ex) when (IsNetworkException(ex) || IsAuthCancellation(ex))
            {
                // Only network and authentication-cancellation exceptions are caught here; any
                // other exception propagates to the pre-warm task that awaited this method.
                Logger.Debug("action=clock_machine_known_check_skipped machine={machine} reason={reason}",
                    machineId, ex.Message);
                // Offline or transient — skip silently
            }
        }

        // ---------------------------------------------------------------------
        // Startup probe: confirm the cached token actually carries the
        // checked_out_v3 scope. A token issued before this scope was added
        // silently misses the claim until a fresh sign-in. We force a refresh
        // once per Init and, if the scope is still missing, clear the cache
        // and flag a fresh login.
        // ---------------------------------------------------------------------
        private async Task EnsureCheckedOutV3ScopeAsync()
        {
            // Forces a token refresh and looks for checked_out_v3 in the space-separated scope
            // claim. For example, "openid checked_out_v3" passes, while "openid checked_out"
            // releases stale v2 sessions, clears the cache and flags a fresh login.
            try
            {
                var authResult = await AuthService
                    .AcquireTokenAsync(forceRefresh: true)
                    .ConfigureAwait(false);

                // A missing scope claim becomes an empty string, which has no entries and
                // therefore fails the check.
                var scopeStr = new AuthService.TokenInfo(authResult.AccessToken).Payload["scope"]?.ToString() ?? string.Empty;
                var hasV3 = scopeStr
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(s => string.Equals(s, "checked_out_v3", StringComparison.OrdinalIgnoreCase));

                if (hasV3) return;

                // Refresh token lacks v3 scope.
                Logger.Warn("action=init scope=checked_out_v3 result=not_granted reason=stale_refresh_token");

                // Heal stale orphans from cached v2 licences before clearing the cache.
                await ReleaseStaleV2SessionsAsync(authResult.AccessToken).ConfigureAwait(false);

                // Wipe cached tokens and require a fresh sign-in.
                await AuthService.ClearTokenAsync().ConfigureAwait(false);
                // Called after the cache is cleared, so the next token request starts a fresh
                // sign-in instead of reusing a cached token.
                AuthService.FlagForFreshLogin();
                Logger.Info("action=init result=token_cleared_awaiting_reauth scope=checked_out_v3");
            }
            catch (Exception ex) when (IsAuthCancellation(ex))
            {
                throw; // Propagate cancellation
            }
            catch (Exception ex) when (IsNetworkException(ex))
            {
                // Network exceptions, including those rethrown by the v2 cleanup, leave
                // InitializeAsync before the logger is set up and the handshake is marked, and the
                // cached token is kept.
                throw; // Network issue — let offline fallback handle it later
            }
            catch (Exception ex)
            {
                // Any other probe failure, such as a token without a parsable payload, is logged
                // and initialisation continues as if the scope were present.
                Logger.Warn(ex, "action=init scope_probe result=error reason={reason}", ex.Message);
                // Swallow — don't fail init over a probe error.
            }
        }

        /// <summary>
        /// Release stale v2 licences left over from the v2 era of this provider.
        /// Called when a token without the v3 scope is detected and we are about to
        /// clear it. Without this, the stale v2 records just expire
        /// via hb_ts — not immediately; the same kid can't be checked out
        /// under v3 in the meantime.
        /// </summary>
        private async Task ReleaseStaleV2SessionsAsync(string v2AccessToken)
        {
            // Releases, through the v2 endpoint with the old token, every uuid recorded in the
            // local session infos. Success and not-found both count as done, other statuses are
            // logged, and session infos are not removed here.
            List<Guid> staleUuids;
            try
            {
                // The enumeration is materialised before any network call, and a failure to read
                // the cache ends the cleanup without releasing anything.
                staleUuids = HttpCacheHelper.IterateSessionInfos().Select(t => t.Item1).ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "action=v2_cleanup result=enumerate_failed reason={reason}", ex.Message);
                return;
            }

            // With nothing recorded locally, no v2 request is sent and nothing is logged.
            if (staleUuids.Count == 0) return;

            Logger.Info("action=v2_cleanup result=started count={count}", staleUuids.Count);

            foreach (var staleUuid in staleUuids)
            {
                var uuidString = staleUuid.ToString();
                try
                {
                    // v2 API: groupId only (no machineId)
                    var resp = await ApiClient.SendAsync(
                        Config.BuildUrl(Config.ReleaseUri, "v2"),
                        v2AccessToken,
                        HttpMethod.Post,
                        new KeyValuePair<string, string>("groupId", uuidString)
                    ).ConfigureAwait(false);

                    // A success or a not-found moves straight to the next uuid; any other status
                    // falls through to the warning.
                    if (IsSuccess(resp))
                    {
                        Logger.Info("action=v2_cleanup result=released uuid={uuid}", uuidString);
                        continue;
                    }

                    if (IsNotFound(resp))
                    {
                        Logger.Info("action=v2_cleanup result=already_gone uuid={uuid}", uuidString);
                        continue;
                    }

                    Logger.Warn("action=v2_cleanup result=release_error uuid={uuid} status={status} message={message}",
                        uuidString, resp.Status, resp.Message);
                }
                catch (Exception ex) when (IsNetworkException(ex))
                {
                    // A network exception stops the loop and propagates through
                    // EnsureCheckedOutV3ScopeAsync out of InitializeAsync, so ClearTokenAsync is
                    // not reached.
                    throw; // Network — keep the v2 token; next init retries the cleanup
                }
                catch (Exception ex)
                {
                    // Non-transient (e.g. 4xx) — log and continue to next stale uuid.
                    Logger.Warn(ex, "action=v2_cleanup result=release_exception uuid={uuid} reason={reason}",
                        uuidString, ex.Message);
                }
            }
        }

        /// <summary>
        /// Called when we have network connectivity but are in offline lock.
        /// Verifies we can actually reach auth service before exiting offline mode.
        /// </summary>
        private async Task<bool> TryRecoverFromExpiredOfflineModeAsync()
        {
            // Planned offline is refused here, so after a planned cutoff every licence method that
            // needs recovery returns -51.
            if (_isPlannedOffline)
            {
                Logger.Warn("action=offline_expired_recovery result=planned_offline_expired");
                return false;
            }

            try
            {
                // A non-forced token acquisition serves as the connectivity test. On success only
                // the flag is cleared and the cutoff is left as it was. A non-network exception,
                // such as MsalUiRequiredException, propagates to the licence method, which calls
                // this outside its try block.
                _ = await AuthService.AcquireTokenAsync(false).ConfigureAwait(false);

                lock (_offlineLock)
                {
                    _isOfflineLock = false;
                }
                Logger.Info("action=offline_expired_recovery result=online");
                return true;
            }
            catch (Exception ex) when (IsNetworkException(ex))
            {
                Logger.Warn("action=offline_expired_recovery result=still_offline reason={reason}", ex.Message);
                return false;
            }
        }

        private void StartConnectivityProbe()
        {
            // Under _probeLock, the previous probe is cancelled and its source disposed before a
            // new one starts, so a second unplanned transition does not leave two probe loops
            // running.
            lock (_probeLock)
            {
                _probeCts?.Cancel();
                _probeCts?.Dispose();
                _probeCts = new CancellationTokenSource();
                var token = _probeCts.Token;

                // Passing the token to Task.Run means a source already cancelled by Dispose before
                // scheduling stops the probe from starting at all.
                _ = Task.Run(() => ProbeConnectivityAsync(token), token);
            }
        }

        /// <summary>
        /// Loops every 30 seconds until cancelled, past the cutoff, or the authority answers. On an
        /// answer it clears the offline flag, sweeps pending checkouts, re-ranges the clock and
        /// exits, so at most one recovery attempt happens per probe.
        /// </summary>
        private async Task ProbeConnectivityAsync(CancellationToken ct)
        {
            Logger.Debug("Connectivity probe started");

            // 30-second probe cadence keeps the recovery latency low without
            // flooding the auth server.
            const int retryIntervalSeconds = 30;

            while (!ct.IsCancellationRequested)
            {
                // Cancellation during the wait ends the loop quietly instead of faulting the
                // background task.
                try { await Task.Delay(TimeSpan.FromSeconds(retryIntervalSeconds), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // Once the cutoff has passed the probe stops and the flag stays set; the next
                // licence call sees the expiry and attempts recovery itself.
                if (DateTime.UtcNow > _offlineCutoff)
                {
                    Logger.Warn("action=offline_expired machine={machine} cutoff={cutoff}",
                        MachineIdentity.GetBiosUuid(), _offlineCutoff.ToString("o"));
                    break;
                }

                // Ping the AUTHORITY endpoint, not Google/Cloudflare. Only network
                // errors keep us offline.
                if (!await _auth.ProbeAuthorityReachableAsync(5).ConfigureAwait(false))
                {
                    // The 5 passed above is the probe call's limit; failing to reach the authority
                    // just waits for the next 30-second tick.
                    Logger.Debug("action=probe result=still_offline reason=authority_unreachable");
                    continue; // Auth service still unreachable
                }

                // Auth service is reachable again — flip back to online.
                // The probe runs on a background thread; we must NOT propagate any
                // exception out of probe-time cleanup code (ConfigureAwait(false) means
                // a thrown exception would land on the thread pool with
                // no observer). Clear the flag FIRST, then sweep.
                try
                {
                    bool wasOffline;
                    lock (_offlineLock)
                    {
                        // Re-check under the lock — don't flip back online twice.
                        wasOffline = _isOfflineLock;
                        // If a licence call already recovered through
                        // TryRecoverFromExpiredOfflineModeAsync, the flag is already false and the
                        // probe exits without sweeping.
                        if (!wasOffline) { break; }
                        _isOfflineLock = false;
                    }

                    Logger.Info("action=online_enter machine={machine}",
                        MachineIdentity.GetBiosUuid());

                    // ReleaseAsync returns -50 while the offline flag is set, so the flag must
                    // already be false for the sweep's releases to reach the service.
                    await CleanupPendingCheckoutsAsync().ConfigureAwait(false);

                    // Re-range the trusted clock off-thread.
                    _ = Task.Run(() =>
                    {
                        // Refreshes the clock cache in the background after reconnecting, so a
                        // later transition can reuse a current result.
                        _cachedClockResult = TrustedClockVerifier.Verify();
                        _clockResultCachedAt = DateTime.UtcNow;
                        _clockResultCached = true;
                    });
                }
                catch (Microsoft.Identity.Client.MsalUiRequiredException uiRequired)
                {
                    // The cached token expired while we were offline. MSAL refuses to fire
                    // a UI prompt from a background thread — propagating this would leave
                    // the unobserved task faulted. Exit offline mode cleanly; the next user-
                    // initiated call will hit this same wall and surface the prompt
                    // on the right thread.
                    Logger.Warn(uiRequired,
                        "action=probe result=auth_expired reason=user_must_relogin");
                }
                catch (Exception ex) when (IsNetworkException(ex))
                {
                    // Transient network failure during recovery — flag is already false,
                    // probe loop ends, next online operation will re-detect network-down
                    // and re-enter offline via TransitionToOfflineAsync.
                    Logger.Debug(
                        "action=probe result=cleanup_transient reason={reason}",
                        ex.Message);
                }
                // Ends the loop after any recovery attempt, whether the sweep finished or one of
                // the handled exceptions was caught.
                break;
            }

            Logger.Debug("Connectivity probe stopped");
        }

        /// <summary>
        /// Validates the imported planned-offline token: signature, machine binding,
        /// trusted clock, and the earliest end date among its planned-offline entries.
        /// </summary>
        private (int status, string cutoffUTC) TryValidatePlannedOfflineToken()
        {
            // Returns -1 with no token or no usable planned entries, -57 for a bad signature, a
            // machine mismatch or a rejected clock, -51 when expired, and 0 with the earliest
            // planned end date in "o" form. Failure results carry an empty cutoff string.
            var plannedToken = HttpCacheHelper.GetPlannedOfflineToken();
            if (plannedToken == null)
            {
                return (-1, "");
            }

            try
            {
                ValidateOfflineToken(plannedToken);
            }
            catch (Exception ex)
            {
                Logger.Warn("action=planned_offline_validate result=signature_fail reason={reason}", ex.Message);
                return (-57, "");
            }

            // As in OfflineFallbackAsync, machine binding applies only when both ids are
            // non-empty, and the comparison ignores case.
            var tokenMachineId = new AuthService.TokenInfo(plannedToken).MachineId;
            if (!string.IsNullOrEmpty(tokenMachineId))
            {
                var localMachineId = MachineIdentity.GetBiosUuid();
                if (!string.IsNullOrEmpty(localMachineId) &&
                    !string.Equals(tokenMachineId, localMachineId, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn("action=planned_offline_validate result=machine_mismatch token={token} local={local}",
                        tokenMachineId, localMachineId);
                    return (-57, "");
                }
            }

            // Runs the verifier directly without consulting or updating the five-minute clock
            // cache.
            int clockResult = TrustedClockVerifier.Verify();
            if (clockResult == -59 || clockResult == -57)
            {
                Logger.Warn("action=planned_offline_validate result=clock_fail clock_result={result}", clockResult);
                return (-57, "");
            }

            // A -3 result is logged as suspected drift but does not block planned offline.
            if (clockResult == -3)
            {
                Logger.Warn("action=planned_offline_validate result=clock_drift_suspected clock_result={result}", clockResult);
            }

            var plannedClaims = AuthService.ParseCheckedOutLicensesV3(plannedToken)
                                ?? new List<AuthService.CheckedOutLicenseV3>();

            // Earliest end date across planned-offline entries
            DateTime? plannedCutoffUTC = null;
            // Only entries marked PlannedOffline with a parsable end date other than "-1" count,
            // and the earliest wins. For example, entries ending on the 5th and the 3rd give a
            // cutoff on the 3rd.
            foreach (var licence in plannedClaims)
            {
                if (licence.PlannedOffline != true) continue;
                if (string.IsNullOrEmpty(licence.EndDate) || licence.EndDate == "-1") continue;
                if (DateTime.TryParse(licence.EndDate, null, DateTimeStyles.RoundtripKind, out var end))
                {
                    if (!plannedCutoffUTC.HasValue || end < plannedCutoffUTC.Value)
                        plannedCutoffUTC = end;
                }
            }

            if (!plannedCutoffUTC.HasValue)
            {
                Logger.Warn("action=planned_offline_validate result=no_planned_entries");
                return (-1, "");
            }

            if (DateTime.UtcNow > plannedCutoffUTC.Value)
            {
                Logger.Warn("action=planned_offline_validate result=expired cutoff={cutoff}", plannedCutoffUTC.Value);
                return (-51, ""); // WfmStatus.Unauthorized
            }

            Logger.Debug("action=planned_offline_validate result=ok cutoff={cutoff}", plannedCutoffUTC.Value);
            return (0, plannedCutoffUTC.Value.ToString("o"));
        }

        private async Task CleanupPendingCheckoutsAsync()
        {
            // Releases each uuid that still has a pending-checkout marker, then removes the marker
            // whatever happened. A failure to list the markers ends the sweep before any release.
            IEnumerable<string> pendingUuids;
            try { pendingUuids = HttpCacheHelper.GetAllPendingCheckouts(); }
            catch (Exception ex)
            {
                Logger.Warn(ex, "action=cleanup_pending result=error reason={reason}", ex.Message);
                return;
            }

            foreach (var pendingUuidString in pendingUuids)
            {
                Logger.Warn("action=cleanup_pending found=pending_checkout uuid={uuid}", pendingUuidString);
                try
                {
                    if (!Guid.TryParse(pendingUuidString, out var pendingUuid))
                    {
                        Logger.Warn("action=cleanup_pending result=invalid_uuid uuid={uuid}", pendingUuidString);
                        continue;
                    }
                    // The release's return code is not checked. If the network drops again,
                    // ReleaseAsync may switch the client back offline and return -50 for later
                    // uuids, and their markers are still removed.
                    await ReleaseAsync(pendingUuid).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsAuthCancellation(ex))
                    {
                        Logger.Warn(ex, "action=cleanup_pending result=release_fail uuid={uuid}", pendingUuidString);
                    }
                    // Continue with next uuid — never let one bad release abort the sweep.
                }
                finally
                {
                    // The finally block also runs after the continue for an unparsable uuid, so
                    // invalid markers are removed as well.
                    HttpCacheHelper.RemovePendingCheckout(pendingUuidString);
                }
            }
        }


        /// <summary>
        /// Throws when the signature does not match any key loaded for the environment or the
        /// issuer differs from Config.Authority. Audience and lifetime are not checked, so an
        /// expired token passes here and its expiry is handled by the grace cutoff instead.
        /// </summary>
        private void ValidateOfflineToken(string accessToken)
        {
            var keys = OfflineKeyLoader.Load(Config.Environment); // returns IEnumerable<SecurityKey>

            var tokenHandler = new JwtSecurityTokenHandler();
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = keys,
                ValidateIssuer = true,
                ValidIssuer = Config.Authority,
                ValidateAudience = false,
                ValidateLifetime = false
            };

            tokenHandler.ValidateToken(accessToken, validationParameters, out _);
        }

        /// <summary>
        /// HTTP failures, task and operation cancellations, and MSAL exceptions count as network
        /// errors. MsalUiRequiredException and the authentication_canceled client error are
        /// excluded, so an MsalServiceException, for example, sends the caller offline.
        /// </summary>
        private static bool IsNetworkException(Exception ex)
        {
            return ex is HttpRequestException
                || ex is TaskCanceledException
                || ex is OperationCanceledException
                || (ex is MsalException mex && !(ex is MsalUiRequiredException) &&
                    (mex as MsalClientException)?.ErrorCode != "authentication_canceled");
        }

        /// <summary>
        /// Matches only the authentication_canceled client error, which the licence methods rethrow
        /// instead of treating it as a network failure.
        /// </summary>
        private static bool IsAuthCancellation(Exception ex)
        {
            return ex is MsalClientException mex && mex.ErrorCode == "authentication_canceled";
        }

        private static bool IsWindows11OrLater()
        {
            var os = Environment.OSVersion.Version;
            // Windows 11 still reports major version 10, so the build number decides: build 19045
            // gives false, 22631 gives true.
            return os.Major == 10 && os.Build >= 22000;
        }
    }
}
