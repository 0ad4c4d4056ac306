using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LMS_framework;
using Newtonsoft.Json.Linq;
using Xunit;

// The LMS jobs as a host runs them: Auth on the folder holding LMS_framework.dll.config (the local
// sign-in stand-in), AuthV3 on it. Runs inside stubs/with-keyring.sh, where MSAL keeps its cache.
public class LmsJobTests
{
    private const string User = "lms.tester", Password = "seed-me-1";
    private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

    private static async Task<(Auth, AuthV3)> SignedInAsync()
    {
        // The seeding Auth is disposed before the working pair is built, so that pair has to find
        // the account in MSAL's cache.
        using (var seed = new Auth(BaseDir))
            Assert.Equal(0, await seed.SeedTestTokenAsync(User, Password));
        var auth = new Auth(BaseDir);
        var v3 = new AuthV3(auth);
        // Every token and licence call throws InvalidOperationException until InitializeAsync
        // succeeds.
        Assert.Equal(0, await v3.InitializeAsync());
        return (auth, v3);
    }

    [Fact]
    public async Task SeedingFindsTheAccountLaterAndAWrongPasswordFails()
    {
        var (auth, v3) = await SignedInAsync();
        using (auth) using (v3)
            Assert.Equal(0, await v3.ClearTokenAsync());

        using (var seed = new Auth(BaseDir))
        {
            // A wrong password returns -1 and does not stop the next seed from succeeding.
            Assert.Equal(-1, await seed.SeedTestTokenAsync(User, "wrong"));
            Assert.Equal(0, await seed.SeedTestTokenAsync(User, Password));
        }

        using var fresh = new Auth(BaseDir);
        using var freshV3 = new AuthV3(fresh);
        // This pair was never given a password, so its token can only come from the seeded cache.
        Assert.Equal(0, await freshV3.InitializeAsync());
        var (status, token) = await freshV3.GetTokenAsync();
        Assert.Equal(0, status);
        Assert.Equal("lms.tester@customer.example", new AuthService.TokenInfo(token).Email);
    }

    [Fact]
    public async Task ClaimsComeFromTheSignInToken()
    {
        var (auth, v3) = await SignedInAsync();
        using (auth) using (v3)
        {
            Assert.Equal((0, "lms.tester@customer.example"), await v3.GetEmailAsync());
            Assert.Equal((0, "Acme"), await v3.GetCompanyAsync());
            Assert.Equal((0, "Lea Tester"), await v3.GetFullNameAsync());
            Assert.Equal((0, "support@vendor.example"), await v3.GetSupportEmailAsync());
        }
    }

    [Fact]
    public async Task LicenceCallsAnswerAsTheirCodeDoesForARefusingServer()
    {
        var uuid = Guid.NewGuid();
        var (auth, v3) = await SignedInAsync();
        using (auth) using (v3)
        {
            // Each call keeps its own code when the server refuses: some answer -1, others 0 with
            // an empty result.
            Assert.Equal(-1, await v3.CheckoutAsync(uuid));
            // A refused checkout leaves no pending checkout in the cache.
            Assert.DoesNotContain(uuid.ToString(), HttpCacheHelper.GetAllPendingCheckouts());
            Assert.Equal(0, await v3.ReleaseAsync(uuid));
            Assert.Equal(0, await v3.ReleaseAllAsync(12));
            Assert.Equal(-1, await v3.ActivateAsync(uuid));
            Assert.Equal(-1, await v3.IsActivatedAsync(uuid));
            Assert.Equal(-1, await v3.PauseAsync(uuid, 1));
            Assert.Equal(-1, await v3.IsPausedAsync(uuid));
            Assert.Equal((-1, ""), await v3.GetAvailableLicensesAsyncV3());
            Assert.Equal((-1, ""), await v3.GetAllLicensesAsyncV3());
            Assert.Equal((0, ""), await v3.GetCheckedoutLicensesAsyncV3());
            Assert.Equal((0, ""), await v3.GetLicenceExpiryTimeAsync(uuid));
            Assert.Equal((0, "0"), await v3.GetGracePeriodAsync(uuid));
            Assert.Equal(-1, await v3.IsPotentialOrphanedAsync(12));
            // Refusals by a reachable server never switch to offline mode.
            Assert.Equal(0, v3.IsOffline());
        }
    }

    [Fact]
    public async Task SecurityEventSendsTelemetryAndLogoutEndsTheSession()
    {
        var (auth, v3) = await SignedInAsync();
        using (auth) using (v3)
        {
            int before = StandIn.Records("telemetry").Count;
            Assert.Equal(-1, await v3.CheckoutAsync(Guid.NewGuid()));
            // Telemetry goes out in the background after the event, so the loop polls up to 100 ×
            // 100 ms = 10 s.
            TrustedClockVerifier.RaiseSecurityEvent();
            bool Sent(JToken e) => ((string)e["message"]).StartsWith("action=checkout result=error");
            for (int i = 0; i < 100 && !StandIn.Records("telemetry").Skip(before).SelectMany(t => t["events"]).Any(Sent); i++) Thread.Sleep(100);

            // Exactly one new batch carries the checkout error. A duplicate send would fail
            // Single.
            var sent = StandIn.Records("telemetry").Skip(before).Single(t => t["events"].Any(Sent));
            Assert.Equal("api-provider", (string)sent["provider"]);

            int logouts = StandIn.Records("logout").Count;
            Assert.Equal(0, await v3.LogoutAsync());
            // Logout sends the signed-in user's subject to the logout endpoint.
            Assert.Equal(User, (string)StandIn.Records("logout").Skip(logouts).Single()["sub"]);
        }
    }

    [Fact]
    public void ImportTakesAJwtFileAndRefusesOtherText()
    {
        string dir = StandIn.NewTempDir();
        // Three dot-separated parts and a trailing newline. The import stores the text without the
        // newline.
        File.WriteAllText(Path.Combine(dir, "a.syravex-license"), "aaa.bbb.ccc\n");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "not a licence");
        using var auth = new Auth(BaseDir);
        using var v3 = new AuthV3(auth);

        Assert.Equal(0, v3.ImportOfflineToken(Path.Combine(dir, "a.syravex-license")));
        Assert.Equal("aaa.bbb.ccc", HttpCacheHelper.GetPlannedOfflineToken());
        Assert.Equal(-1, v3.ImportOfflineToken(Path.Combine(dir, "b.txt")));
        Assert.Equal(-1, v3.ImportOfflineToken(Path.Combine(dir, "missing")));
    }

    [Fact]
    public void TrustedClockVerifiesAndCatchesADeletedState()
    {
        // As on a machine where the clock was never provisioned.
        foreach (var record in new[] { TrustedClockProvisioner.GetStatePath(), TrustedClockBirthRecordStore.GetPath() })
            if (File.Exists(record)) File.Delete(record);

        // The first call writes the state file read below. The second checks that a stored state
        // is accepted.
        Assert.Equal(0, TrustedClockVerifier.Verify());
        Assert.Equal(0, TrustedClockVerifier.Verify());

        string state = TrustedClockProvisioner.GetStatePath();
        string saved = File.ReadAllText(state);
        File.Delete(state);
        try
        {
            // With the state gone but the birth record kept, Verify reports -57.
            Assert.Equal(-57, TrustedClockVerifier.Verify());
        }
        finally
        {
            // Restoring in finally keeps later tests from starting with the state deleted.
            File.WriteAllText(state, saved);
        }
        Assert.Equal(0, TrustedClockVerifier.Verify());
    }

    [Fact]
    public async Task WithTheSignInServiceUnreachableOfflineFallbackIsRefused()
    {
        var (auth, v3) = await SignedInAsync();
        using (auth) using (v3)
        {
            // The server process is found through its pid file and killed, so sign-in can't be
            // reached.
            using (var standIn = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(StandIn.Dir, "standin.pid")))))
            {
                standIn.Kill();
                standIn.WaitForExit();
            }
            try
            {
                int rc = await v3.CheckoutAsync(Guid.NewGuid());
                // Either code is accepted, but the call must not fall back to offline.
                Assert.Contains(rc, new[] { -57, -96 });
                Assert.Equal(0, v3.IsOffline());
            }
            finally
            {
                // The restart runs in finally so later tests find the server up. The script lies
                // four levels above the bin folder.
                var start = Process.Start("bash", Path.Combine(BaseDir, "../../../../stubs/start.sh"));
                start.WaitForExit();
            }
        }
    }
}
