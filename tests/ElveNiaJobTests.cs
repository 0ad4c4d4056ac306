using System;
using System.IO;
using System.Linq;
using elveNia;
using Newtonsoft.Json.Linq;
using Xunit;

// elveNia's jobs against the MC3 stand-in, with data each test writes under STANDIN_DIR/mc3.
public class ElveNiaJobTests
{
    private const string ConfigUrl = "http://localhost/mc3/config";

    private static void Data(string path, JToken content)
    {
        // Paths are relative to StandIn.Dir/mc3, where the MC3 calls below read their data.
        string file = Path.Combine(StandIn.Dir, "mc3", path);
        // Each model id is new, so its nested folders don't exist yet, and WriteAllText would
        // throw without them.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, content.ToString());
    }

    private static JObject Entity(string type, string id, string key = null, JToken value = null)
    {
        var entity = new JObject { ["EntityType"] = type, ["EntityId"] = id };
        // With no key, only type and id are written. A key with a null value is written as a JSON
        // null.
        if (key != null) entity[key] = value;
        return entity;
    }

    // A design model at revision 3: two storeys, three spaces, two boundary containers (one per
    // storey, each with an attachment) and two AHUs serving s1 and s3.
    private static string Building()
    {
        // A fresh id per building keeps each test's files apart in the shared data folder.
        string dm = Guid.NewGuid().ToString("N");
        Data($"designmodels/{dm}/revisions/3/entities.json", new JArray(
            Entity("mcBuildingStorey", "st1"), Entity("mcBuildingStorey", "st2"),
            Entity("mcSpace", "s1", "StoreyId", "st1"), Entity("mcSpace", "s2", "StoreyId", "st1"), Entity("mcSpace", "s3", "StoreyId", "st2"),
            Entity("mcSpBryContainer", "c1", "StoreyIds", new JArray("st1")), Entity("mcSpBryContainer", "c2", "StoreyIds", new JArray("st2")),
            Entity("mcServiceAhu", "ahu1", "ServiceAreaSpaceIds", new JArray("s1")), Entity("mcServiceAhu", "ahu2", "ServiceAreaSpaceIds", new JArray("s3"))));
        foreach (var c in new[] { "c1", "c2" })
            Data($"designmodels/{dm}/revisions/3/attachments/{c}/data", new JArray(Entity("mcSpace", "in-" + c)));
        // The query and export calls on this model are made signed in. Login returns 0 on success.
        Assert.Equal(0, elveNiaFunctions.magiCadLogin(ConfigUrl));
        return dm;
    }

    [Fact]
    public void LoginFailsWithoutConfigServerAndUserProjectsAndModelsChain()
    {
        // Both an unreachable server (port 1) and a reachable one with no config at that path give
        // -1.
        Assert.Equal(-1, elveNiaFunctions.magiCadLogin("http://localhost:1/config"));
        Assert.Equal(-1, elveNiaFunctions.magiCadLogin("http://localhost/mc3/missing-config"));

        string project = Guid.NewGuid().ToString("N"), dm = Guid.NewGuid().ToString("N");
        Data("user.json", new JObject { ["FirstName"] = "Ada", ["LastName"] = "Lovelace" });
        Data($"projects/{project}/designmodels.json", new JArray(
            new JObject { ["Id"] = dm, ["Name"] = "Energy", ["DisciplineId"] = "EGY" },
            new JObject { ["Id"] = "other", ["Name"] = "Pipes", ["DisciplineId"] = "PLU" }));
        Data($"designmodels/{dm}/revisions.json", new JArray(new JObject { ["Number"] = 3, ["Description"] = "third" }));
        Assert.Equal(0, elveNiaFunctions.magiCadLogin(ConfigUrl));

        Assert.Equal("Ada Lovelace", elveNiaFunctions.magiCadUser());
        // Of the two models, only the one with DisciplineId "EGY" comes back.
        Assert.Equal(new[] { dm }, JArray.Parse(elveNiaFunctions.getMC3DesignModels(project)).Select(m => (string)m["Id"]));
        Assert.Equal(3, (int)JArray.Parse(elveNiaFunctions.getMC3DesignModelRevisions(dm))[0]["Number"]);
        // An unknown project gives an empty string, not an empty JSON array, so it can't be parsed
        // as one.
        Assert.Equal("", elveNiaFunctions.getMC3DesignModels("no-such-project"));

        Assert.Equal(0, elveNiaFunctions.magiCadLogout());
        Assert.Equal("", elveNiaFunctions.magiCadUser());
    }

    [Fact]
    public void SpacesByFloorWriteAttachmentsAndFilteredFiles()
    {
        string dm = Building(), dir = StandIn.NewTempDir();
        Assert.Equal(new[] { "st1", "st2" }, JArray.Parse(elveNiaFunctions.getMC3DesignModelRevisionStories(dm, 3)).Select(s => (string)s["EntityId"]));
        Assert.Equal(new[] { "ahu1", "ahu2" }, JArray.Parse(elveNiaFunctions.getMC3DesignModelRevisionAHUsAll(dm, 3)).Select(s => (string)s["EntityId"]));

        Assert.Equal("Ok", elveNiaFunctions.getMC3DesignModelRevisionSpaces(dm, 3, "st1", dir));

        Assert.True(File.Exists(Path.Combine(dir, "c1.json")));
        // Only containers on the chosen storey get an attachment file; c2 is on st2.
        Assert.False(File.Exists(Path.Combine(dir, "c2.json")));
        Assert.Equal(new[] { "s1", "s2" }, JArray.Parse(File.ReadAllText(Path.Combine(dir, dm + "_spaces.json"))).Select(s => (string)s["EntityId"]));
        Assert.Equal(new[] { "st1" }, JArray.Parse(File.ReadAllText(Path.Combine(dir, dm + "_stories.json"))).Select(s => (string)s["EntityId"]));

        string empty = Guid.NewGuid().ToString("N");
        Data($"designmodels/{empty}/revisions/1/entities.json", new JArray(Entity("mcSpace", "s1", "StoreyId", "st1")));
        // A revision with a space but no storey or container entities answers "Empty" rather than
        // "Ok".
        Assert.Equal("Empty", elveNiaFunctions.getMC3DesignModelRevisionSpaces(empty, 1, "st1", dir));
    }

    [Fact]
    public void SpacesByAhuKeepTheSpacesTheAhusServe()
    {
        string dm = Building(), dir = StandIn.NewTempDir();

        Assert.Equal("Ok", elveNiaFunctions.getMC3DesignModelRevisionSpacesAHUs(dm, 3, "ahu2", dir));

        // By AHU, every container's attachment is written, and both storeys stay in the stories
        // file, even though ahu2 serves only s3.
        Assert.True(File.Exists(Path.Combine(dir, "c1.json")) && File.Exists(Path.Combine(dir, "c2.json")));
        Assert.Equal(new[] { "s3" }, JArray.Parse(File.ReadAllText(Path.Combine(dir, dm + "_spaces.json"))).Select(s => (string)s["EntityId"]));
        Assert.Equal(2, JArray.Parse(File.ReadAllText(Path.Combine(dir, dm + "_stories.json"))).Count);
    }

    [Fact]
    public void ExportSendsSpaceSetsInOneTransaction()
    {
        string dm = Building();
        // Type 1 with no open transaction returns "" and sends nothing: the records below hold
        // only the four calls that follow.
        Assert.Equal("", elveNiaFunctions.exportSpaceData(dm, "s1", "office", 1, "rev", 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 20, 26, 5, 8, 1.2, 10));

        // Type 0 starts the transaction and sends one update. Type 2 sends the last update and
        // ends it.
        Assert.Equal("Ok", elveNiaFunctions.exportSpaceData(dm, "s1", "office", 0, "loads", 0, 1200, 0, 0, 21, 0, 0, 0, 0, 0, 0, 20, 26, 5, 8, 1.2, 10));
        Assert.Equal("Ok", elveNiaFunctions.exportSpaceData(dm, "s2", "", 2, "loads", 0, 0, 0, 0, 0, 0, 0.5, 0, 0, 0, 0, 20, 26, 5, 8, 1.2, 10));

        var sent = StandIn.Records("mc3-transactions").Where(t => (string)t["designModelId"] == dm).ToList();
        Assert.Equal(new[] { "start", "update", "update", "end" }, sent.Select(t => (string)t["action"]));
        Assert.Single(sent.Select(t => (string)t["transactionId"]).Distinct());
        var first = sent[1]["body"][0];
        var second = sent[2]["body"][0];
        Assert.Equal(new[] { "ESBO_SS", "ESBO_HR" }, first["Psets"].Select(p => (string)p["PSetId"]));
        // The set after ESBO_SS differs between the two calls, so it follows the export arguments,
        // not the space.
        Assert.Equal(new[] { "ESBO_SS", "ESBO_CR" }, second["Psets"].Select(p => (string)p["PSetId"]));
        // s2 was exported with "" where s1 had "office". The first property of its first set is
        // sent as JSON null.
        Assert.Equal(JTokenType.Null, second["Psets"][0]["Props"][0]["V"].Type);
        Assert.Equal("", elveNiaFunctions.exportSpaceData(dm, "s3", "office", 1, "rev", 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 20, 26, 5, 8, 1.2, 10));

        // A start that fails (signed out) keeps no id; a new type 0 replaces an unclosed transaction.
        string Export(long type) => elveNiaFunctions.exportSpaceData(dm, "s1", "office", type, "loads", 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 20, 26, 5, 8, 1.2, 10);
        elveNiaFunctions.magiCadLogout();
        // Signed out, the start fails and returns "", and no transaction id is kept.
        Assert.Equal("", Export(0));
        Assert.Equal(0, elveNiaFunctions.magiCadLogin(ConfigUrl));
        // The second type 0 starts a new transaction while the first is never ended; the type 2
        // ends the second one.
        Assert.Equal(("Ok", "Ok", "Ok"), (Export(0), Export(0), Export(2)));
        // Skip(4) passes over the first transaction; the failed start recorded nothing.
        var later = StandIn.Records("mc3-transactions").Where(t => (string)t["designModelId"] == dm).Skip(4).ToList();
        Assert.Equal(new[] { "start", "update", "start", "update", "update", "end" }, later.Select(t => (string)t["action"]));
        // From the second start on, every record shares one id, which differs from the abandoned
        // transaction's id.
        Assert.Single(later.Skip(2).Select(t => (string)t["transactionId"]).Distinct());
    }
}
