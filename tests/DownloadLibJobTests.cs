using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DownloadLib;
using Newtonsoft.Json.Linq;
using Xunit;

public class DownloadLibJobTests
{
    [Fact]
    public void HttpDoCallMakesEachKindOfCall()
    {
        string name = StandIn.Serve(".txt", Encoding.UTF8.GetBytes("hello"));
        string import = Path.Combine(StandIn.NewTempDir(), "model.idm");
        File.WriteAllText(import, "model");
        string callId = Guid.NewGuid().ToString("N");
        var lca = new JObject { ["fileToken"] = "ft", ["securityToken"] = "st", ["importFile"] = import, ["importMapperId"] = "m", ["applicationId"] = "a", ["originatingSystem"] = "o" };

        Assert.Equal("{\"httpCode\": 200, \"message\":\"hello\"}", HttpLib.HttpDoCall(StandIn.FilesUrl + name, 1, ""));
        Assert.Equal("{\"httpCode\": 404}", HttpLib.HttpDoCall(StandIn.FilesUrl + "missing.txt", 1, ""));
        string body = "{\"a\": \"b\\\\c\"}\n";
        Assert.Equal(body, (string)JObject.Parse(HttpLib.HttpDoCall(StandIn.FilesUrl + StandIn.Serve(".json", Encoding.UTF8.GetBytes(body)), 1, ""))["message"]);
        Assert.Equal("{\"httpCode\": 200, \"message\":\"POST received\"}", HttpLib.HttpDoCall("http://localhost/calls/" + callId, 2, "{\"a\":1}"));
        HttpLib.HttpDoCall("http://localhost/calls/" + callId, 3, "");
        HttpLib.HttpDoCall("http://localhost/calls/" + callId, 4, "{\"b\":2}");
        HttpLib.HttpDoCall("http://localhost/calls/" + callId, 5, lca.ToString());

        var calls = StandIn.Records("calls").Where(c => (string)c["path"] == callId).ToList();
        Assert.Equal(new[] { "POST", "DELETE", "PUT", "POST" }, calls.Select(c => (string)c["method"]));
        Assert.Equal(("{\"a\":1}", "{\"b\":2}"), ((string)calls[0]["body"], (string)calls[2]["body"]));
        Assert.Equal("model.idm", (string)calls[3]["files"][0]);
        Assert.Equal("ft st m a o", string.Join(" ", new[] { "fileToken", "securityToken", "importMapperId", "applicationId", "originatingSystem" }.Select(f => (string)calls[3]["fields"][f])));
    }

    [Fact]
    public void PingsAnswerWhenTheirHostsDo()
    {
        Assert.Equal(0, DownloadDatabases.IDAPing());
        Assert.Equal(0, DownloadDatabases.IDAPingEquaonline());
    }

    private static string DatabaseZip()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var entry in new[] { "prod.lsp", "data.txt", "curve.cal", "readme.md" })
                using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(entry);
        return StandIn.Serve(".zip", ms.ToArray());
    }

    private static string DatabaseArgs(string dir, string url) => new JObject
    {
        ["urlnames"] = new JArray(new JObject { ["name"] = "prod", ["url"] = url }),
        ["dbFolder"] = Path.Combine(dir, "db"),
        ["dataFileFolder"] = Path.Combine(dir, "data"),
    }.ToString();

    [Fact]
    public void DownloadDatabaseSortsTheZipIntoItsFoldersAndMarksDone()
    {
        string dir = StandIn.NewTempDir();

        Assert.Equal(0, DownloadDatabases.IDADownloadDatabase(DatabaseArgs(dir, StandIn.FilesUrl + DatabaseZip())));

        Assert.Equal(new[] { "prod.lsp" }, Directory.GetFiles(Path.Combine(dir, "db", "prod")).Select(Path.GetFileName));
        Assert.Equal(new[] { "curve.cal", "data.txt" }, Directory.GetFiles(Path.Combine(dir, "data", "prod")).Select(Path.GetFileName).OrderBy(f => f));
        Assert.True(File.Exists(Path.Combine(dir, "db", "done.txt")));
    }

    [Fact]
    public void DownloadDatabaseReturnsNegativeStatusOnFailedUrlOrStuckDoneFile()
    {
        string dir = StandIn.NewTempDir();
        Assert.Equal(-(int)System.Net.WebExceptionStatus.ProtocolError,
            DownloadDatabases.IDADownloadDatabase(DatabaseArgs(dir, StandIn.FilesUrl + "missing.zip")));
        Assert.Equal(-1, DownloadDatabases.IDADownloadDatabase(DatabaseArgs(dir, StandIn.FilesUrl + StandIn.Serve(".zip", Encoding.UTF8.GetBytes("not a zip")))));

        string done = Path.Combine(dir, "db", "done.txt");
        File.WriteAllText(done, "Finished");
        Process.Start("chattr", "+i " + done).WaitForExit();
        try
        {
            Assert.Equal(-3, DownloadDatabases.IDADownloadDatabase(DatabaseArgs(dir, StandIn.FilesUrl + DatabaseZip())));
        }
        finally
        {
            Process.Start("chattr", "-i " + done).WaitForExit();
        }
    }

    [Fact]
    public void DownloadFilesSavesIntoProjectsFolderAndReportsProgress()
    {
        string name = StandIn.Serve(".idm", new byte[4096]);
        string session = Guid.NewGuid().ToString();
        string args = new JObject { ["urlnames"] = new JArray(new JObject { ["name"] = name, ["url"] = StandIn.FilesUrl + name }) }.ToString();

        Assert.Equal(0, DownloadDatabases.IDADownloadFiles(args, session));

        string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IDA ICE Projects", name);
        Assert.Equal(4096, new FileInfo(saved).Length);
        var report = Assert.Single(StandIn.Records("progress"), r => (string)r["session_id"] == session);
        Assert.Equal((StandIn.FilesUrl + name, 100.0), ((string)report["url"], (double)report["progress"]));

        // ECM refuses a report with no session; the download still finishes.
        File.Delete(saved);
        var unreported = System.Threading.Tasks.Task.Run(() => DownloadDatabases.IDADownloadFiles(args, ""));
        Assert.True(unreported.Wait(10000));
        Assert.Equal(0, unreported.Result);
        string missing = new JObject { ["urlnames"] = new JArray(new JObject { ["name"] = "missing.idm", ["url"] = StandIn.FilesUrl + "missing.idm" }) }.ToString();
        Assert.Equal(-(int)System.Net.WebExceptionStatus.ProtocolError, DownloadDatabases.IDADownloadFiles(missing, session));
        Assert.Equal(4096, new FileInfo(saved).Length);
    }

    [Fact]
    public void ProductChooserLeavesReplyAndPollFetchesTheFile()
    {
        string dir = StandIn.NewTempDir() + "/";
        string reply = StandIn.Serve(".json", Encoding.UTF8.GetBytes("{\"products\":[1]}"));
        string poll = StandIn.Serve(".icd", Encoding.UTF8.GetBytes("icd"));

        Assert.Equal("jk", ZenrilixDownloadProducts.ZenrilixCallProductChooserService(StandIn.FilesUrl + reply, dir));
        for (int i = 0; i < 100 && !File.Exists(dir + "resu.txt"); i++) Thread.Sleep(50);
        Thread.Sleep(100);
        Assert.Equal("{\"products\":[1]}", File.ReadAllText(dir + "resu.txt").Trim());

        Assert.Equal(0, ZenrilixDownloadProducts.ZenrilixPollICD(new JObject { ["call"] = StandIn.FilesUrl + poll, ["folder"] = dir }.ToString()));
        Assert.Equal("icd", File.ReadAllText(dir + "swegonpoll.txt"));
        Assert.Equal(-(int)System.Net.WebExceptionStatus.ProtocolError,
            ZenrilixDownloadProducts.ZenrilixPollICD(new JObject { ["call"] = StandIn.FilesUrl + "missing.icd", ["folder"] = dir }.ToString()));
        var noCall = System.Threading.Tasks.Task.Run(() => ZenrilixDownloadProducts.ZenrilixPollICD(new JObject { ["folder"] = dir }.ToString()));
        Assert.True(noCall.Wait(5000));
        Assert.Equal(-2, noCall.Result);
    }

    [Fact]
    public void PlaceholderKeysSignNothing()
    {
        Assert.ThrowsAny<SystemException>(() => DDSEncryptionAndLicense.DDSCheckLicense("token", "9123/license", "1700000000"));
        Assert.ThrowsAny<SystemException>(() => SYRAVEXEncryption.SYRAVEXEncryptScript("script", "token"));
    }
}
