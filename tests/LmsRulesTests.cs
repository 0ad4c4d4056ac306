using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LMS_framework;
using Newtonsoft.Json.Linq;
using NLog;
using Xunit;

public class LmsRulesTests
{
    [Fact]
    public async Task HandshakeAnswersSecretAndGatesCallsUntilInitialized()
    {
        using var auth = new Auth(Path.GetTempPath());
        var v3 = new AuthV3(auth);

        // An empty challenge gives -58 and an empty answer.
        Assert.Equal((-58, ""), v3.Handshake(""));
        // Handshake works before InitializeAsync. The same challenge always gives the same
        // 64-character hex answer.
        Assert.Equal((0, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), v3.Handshake("abc"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => v3.CheckoutAsync(Guid.NewGuid()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => v3.GetTokenAsync());
    }

    [Fact]
    public void AvailableListRanksExpiredOverCheckedOutOverNoSeats()
    {
        var service = new LicenceService();
        JToken Status(string s) => new JObject { ["status"] = s };
        var eligible = new JObject
        {
            ["status"] = "eligible",
            ["features"] = new JObject { ["maxSeats"] = 10, ["availableSeats"] = 4, ["groupName"] = "grp", ["endDate"] = "-1", ["licenseNumber"] = 12, ["licenseTypeNumber"] = 3 }
        };

        // With nothing eligible, the worst status present decides the code: expired (-90) over
        // checkedOut (-92) over noSeats (-91).
        Assert.Equal((-90, ""), service.BuildAvailableLicensesList(new Dictionary<string, JToken> { ["a"] = Status("noSeats"), ["b"] = Status("checkedOut"), ["c"] = Status("expired") }));
        Assert.Equal((-92, ""), service.BuildAvailableLicensesList(new Dictionary<string, JToken> { ["a"] = Status("noSeats"), ["b"] = Status("checkedOut") }));
        Assert.Equal((-91, ""), service.BuildAvailableLicensesList(new Dictionary<string, JToken> { ["a"] = Status("noSeats") }));
        // Fields: licenseNumber;licenseTypeNumber;maxSeats;availableSeats;groupName;key, then -99
        // for endDate "-1". Each entry ends in ';'.
        Assert.Equal((0, "12;3;10;4;grp;abc;-99;"), service.BuildAvailableLicensesList(new Dictionary<string, JToken> { ["a"] = Status("expired"), ["abc"] = eligible }));
    }

    [Fact]
    public void AllListKeepsMaintenanceRolesWhateverTheirStatus()
    {
        var service = new LicenceService();
        JObject Licence(string status, string role) => new JObject
        {
            ["status"] = status,
            ["features"] = new JObject { ["maxSeats"] = 1, ["availableSeats"] = 0, ["groupName"] = "g", ["endDate"] = "-1", ["licenseNumber"] = 7, ["role"] = role }
        };

        var (code, list) = service.BuildAllLicensesList(new Dictionary<string, JToken>
        {
            ["kept"] = Licence("expired", "site-maintenance"),
            ["dropped"] = Licence("expired", "user"),
            ["seatless"] = Licence("noSeats", "user"),
        });

        Assert.Equal(0, code);
        // A missing licenseTypeNumber becomes 0. Expired is dropped unless the role is a
        // maintenance one, and noSeats is still listed.
        Assert.Equal("7;0;1;0;g;kept;-99;7;0;1;0;g;seatless;-99;", list);
    }

    [Fact]
    public void CheckedOutClaimSplitsFeatureTypeAndListsOneSession()
    {
        var token = Jwt.Unsigned(new JObject
        {
            ["checked_out_v3"] = new JArray(
                new JObject { ["SessionId"] = "s1", ["LicenceNumber"] = "u1", ["Feature"] = "Pro_Annual", ["EndDate"] = "-1", ["GroupName"] = "g", ["licenseNumber"] = 5, ["licenseTypeNumber"] = 2 },
                new JObject { ["SessionId"] = "s2", ["LicenceNumber"] = "u2", ["Feature"] = "_x", ["EndDate"] = "-1", ["licenseNumber"] = 6 })
        });
        var authService = new AuthService("api", "https://localhost:8443/realms/VENDOR", "https://127.0.0.1", new[] { "openid" }, "AuthToken");

        var licences = authService.ParseCheckedOutLicensesV3(token);

        // Feature splits at the underscore into feature and type. A leading underscore leaves "_x"
        // whole with an empty type.
        Assert.Equal(new[] { ("Pro", "Annual"), ("_x", "") }, licences.Select(l => (l.Feature, l.LicenceType)));
        // Only session s1 is listed, in its own field order: number;type;group;licence;-99.
        Assert.Equal("5;2;g;u1;-99;", new LicenceService().BuildCheckedOutLicensesList(licences, "s1"));
    }

    [Fact]
    public void UrlsAreBuiltFromTheLocalAuthority()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lms-config-" + Guid.NewGuid())).FullName;
        File.WriteAllText(Path.Combine(dir, "LMS_framework.dll.config"),
            "<configuration><appSettings><add key=\"Environment\" value=\"Local\" /></appSettings></configuration>");
        // The config is read from the folder above the one passed in; "Local" selects the
        // localhost realm.
        var config = new AuthConfig(Path.Combine(dir, "bin"));

        // The path is lowercased and trimmed of spaces and slashes, and the version goes after its
        // first segment.
        Assert.Equal("https://localhost:8443/realms/VENDOR/api-provider/v3/checkout", config.BuildUrl("API-PROVIDER/checkout/", "v3"));
        Assert.Equal("https://localhost:8443/realms/VENDOR/api-provider/licences", config.BuildUrl(" /licences/ ", "v1"));
        Assert.Equal("https://localhost:8443/realms/VENDOR/api-provider", config.BuildUrl("api-provider"));
        // A blank path gives null rather than the base URL.
        Assert.Null(config.BuildUrl(" "));
        Assert.Equal("/api-provider/v2/release", config.BuildRelativePath("release", "/v2/"));
        Assert.Equal("https://localhost:8443/realms/VENDOR/protocol/openid-connect/logout", config.BuildNonSpiUrl("/protocol/openid-connect/logout"));
        // "/" gives the realm root with no trailing slash.
        Assert.Equal("https://localhost:8443/realms/VENDOR", config.BuildNonSpiUrl("/"));
    }

    [Fact]
    public void OfflineTokenAndSessionRoundTripThroughDpapi()
    {
        // Must run before saving or reading, since it picks the cache this test uses.
        HttpCacheHelper.Initialize("UnitTest");
        var uuid = Guid.NewGuid().ToString();

        HttpCacheHelper.SaveOfflineToken("k", "header.payload.sig");
        HttpCacheHelper.SaveSessionInfo(uuid, "sid", new List<int> { 1, 2 }, new List<string> { "host" }, "machine");

        Assert.Equal("header.payload.sig", HttpCacheHelper.GetOfflineToken("k"));
        var (sessionId, pids, processes, machineId) = HttpCacheHelper.GetSessionInfo(uuid);
        Assert.Equal(("sid", "machine"), (sessionId, machineId));
        Assert.Equal(new[] { 1, 2 }, pids);
        Assert.Equal(new[] { "host" }, processes);
        // No cache file holds the token in plain text.
        Assert.DoesNotContain("header.payload.sig", Directory.GetFiles(HttpCacheHelper.CacheDirectory).Select(File.ReadAllText));
    }
}
