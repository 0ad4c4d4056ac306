using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using azurerestlib;
using Microsoft.WindowsAzure.Storage.Blob;
using NATS.Client;
using Newtonsoft.Json.Linq;
using Xunit;

// azurerestlib's jobs against the batch and ECM stand-in, Azurite and nats-server.
public class AzureJobTests
{
    private const string Nats = "nats://broker.example:4444";

    private static CloudBlobContainer Container(JObject job) => new CloudBlobContainer(new Uri((string)job["storageLocation"] + (string)job["sasToken"]));

    private static string Blob(JObject job, string name) => Container(job).GetBlockBlobReference(name).DownloadTextAsync().Result;

    private static string TempFile(string name, string content)
    {
        string path = Path.Combine(StandIn.NewTempDir(), name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void ContainerIsCreatedAndDeleted()
    {
        string name = "cont" + Guid.NewGuid().ToString("N");
        var created = JObject.Parse(AzureBatch.CreateAzureContainer(name));
        Assert.True(new CloudBlobContainer(new Uri((string)created["containerUrl"] + (string)created["sasToken"])).GetBlockBlobReference("x").UploadTextAsync("x").Wait(10000));

        Assert.Equal("{\"result\":\"ok\"}", AzureBatch.DeleteAzureContainer(name));
        Assert.Equal("{\"result\":null}", AzureBatch.DeleteAzureContainer(name));
    }

    [Fact]
    public void JobRunsThroughSubmitPollFilesAndDelete()
    {
        string session = Guid.NewGuid().ToString();
        var job = JObject.Parse(AzureBatch.CreateAzureJob(session, "pool1", "{\"info\":1}"));
        string jobId = (string)job["id"];
        string simId = (string)StandIn.Records("simulations").Single(s => (string)s["session_id"] == session)["sim_id"];
        Assert.Equal(simId, (string)StandIn.Records("batch-jobs").Single(j => (string)j["id"] == jobId)["request"]["simulationId"]);

        string cases = new JArray(new JObject { ["case_path"] = TempFile("office.idm", "case"), ["case_name"] = "office.idm" }).ToString();
        string submitted = AzureBatch.SubmitAzureBatch(session, cases, "pool1", job.ToString(), 4, 1, "", 0, 0, 0, "");
        Assert.Contains("{\"taskId\": \"4\", \"savePath\": \"/4/output/packedCase.7z\"}", submitted);
        Assert.Equal("case", Blob(job, "4/input/office.idm"));
        Assert.Contains("(:call ice-run-building-ex doc_)", Blob(job, "4/input/script.cms"));
        var task = StandIn.Records("batch-tasks").Single(t => (string)t["jobId"] == jobId)["task"];
        Assert.Equal(new[] { "office.idm", "script.cms" }, task["resourceFiles"].Select(r => (string)r["filePath"]));

        Assert.Equal("active", (string)JObject.Parse(AzureBatch.PollAzureBatch(jobId).TrimEnd('¤'))["state"]);
        Assert.Equal(new[] { "input\\\\" }, AzureBatch.HagelListFilesFromTaskInDirectory(jobId, "4", ""));
        Assert.Equal(new[] { "input/office.idm", "input/script.cms" }, AzureBatch.HagelListFilesFromTaskInDirectory(jobId, "4", "input"));
        string target = Path.Combine(StandIn.NewTempDir(), "office.idm");
        Assert.Equal(target, AzureBatch.HagelGetFileFromTask(jobId, "4", "input/office.idm", target));
        Assert.Equal("case", File.ReadAllText(target));
        Assert.Equal("404", AzureBatch.HagelGetFileFromTask(jobId, "9", "input/office.idm", target));

        Assert.Equal("completed", (string)JObject.Parse(AzureBatch.HagelTerminateTask(jobId, "4"))["state"]);
        Assert.Equal("", AzureBatch.HagelTerminateTask(jobId, "9"));
        Assert.Equal("", AzureBatch.HagelDeleteTask(jobId, "4"));
        Assert.Equal("", AzureBatch.PollAzureBatch(jobId));
        Assert.Equal("completed", (string)JObject.Parse(AzureBatch.HagelTerminateJob(jobId))["state"]);
        // Cases with no file are created as tasks without resource files, several through one client.
        var noFile = new JObject { ["case_path"] = "", ["case_name"] = "" };
        string several = AzureBatch.SubmitAzureBatch(session, new JArray(noFile, new JObject(noFile)).ToString(), "pool1", job.ToString(), 7, 1, "", 0, 0, 0, "");
        Assert.Contains("{\"taskId\": \"8\", \"savePath\": \"/8/output/packedCase.7z\"}", several);
        AzureBatch.HagelDeleteJob(jobId);

        Assert.Equal("Gone", AzureBatch.PollAzureBatch(jobId));
        Assert.Equal("gone", AzureBatch.HagelGetFileFromTask(jobId, "4", "input/office.idm", target));
        Assert.StartsWith("{exception:", AzureBatch.SubmitAzureBatch(session, cases, "pool1", job.ToString(), 1, 1, "", 0, 0, 0, ""));
        string failed = AzureBatch.SubmitAzureBatch(session, new JArray(noFile).ToString(), "pool1", job.ToString(), 1, 1, "", 0, 0, 0, "");
        string entry = failed.Substring(failed.IndexOf("[") + 1).TrimEnd(']', '}', ' ', ',') + "}";
        Assert.Equal("Gone", (string)JObject.Parse(entry)["error"]);
    }

    [Fact]
    public void BlobsAreSavedUploadedAndDownloaded()
    {
        var job = JObject.Parse(AzureBatch.CreateAzureJob(Guid.NewGuid().ToString(), "pool1", "{}"));
        string location = (string)job["storageLocation"], sas = (string)job["sasToken"], dir = StandIn.NewTempDir();

        Assert.Equal("{\"code\":\"1\"}", AzureBatch.SaveAzureBatch(new JObject { ["storageLocation"] = location, ["token"] = sas, ["taskId"] = "2", ["case-path"] = TempFile("result.txt", "saved") }.ToString(), 0));
        Assert.Equal("saved", Blob(job, "2/output/result.txt"));
        Assert.Equal("{\"return-code\" : 1}", AzureBatch.DownloadAzureBlob(new JObject { ["sasToken"] = sas, ["taskId"] = "2", ["runType"] = 0, ["storageLocation"] = location, ["directory"] = dir, ["fileName"] = "result.txt" }.ToString()));
        Assert.Equal("saved", File.ReadAllText(Path.Combine(dir, "result.txt")));

        Assert.Equal(0, AzureBatch.UploadFileToBlob(new JObject { ["storageLocation"] = location + sas, ["case-path"] = TempFile("plain.txt", "uploaded") }.ToString()));
        Assert.Equal(0, AzureBatch.DownloadFileFromBlob(new JObject { ["storageLocation"] = location + sas, ["fileName"] = "plain.txt", ["case-path"] = dir }.ToString()));
        Assert.Equal("uploaded", File.ReadAllText(Path.Combine(dir, "plain.txt")));
        Assert.Equal(-1, AzureBatch.DownloadFileFromBlob(new JObject { ["storageLocation"] = location + sas, ["fileName"] = "missing.txt", ["case-path"] = dir }.ToString()));

        Assert.Equal(0, AzureBatch.receiveFile(Path.Combine(dir, "again.txt"), "/2/output/plain.txt", location + sas));
        Assert.Equal("uploaded", File.ReadAllText(Path.Combine(dir, "again.txt")));
        Assert.Equal(-1, AzureBatch.receiveFile(Path.Combine(dir, "none.txt"), "missing.txt", location + sas));
    }

    // Frames from getNewMessagesNATS: "topic;reply;headersJson;length;payload".
    private static List<(string topic, JObject headers, byte[] data)> Received(int expected)
    {
        var frames = new List<(string, JObject, byte[])>();
        for (int i = 0; i < 100 && frames.Count < expected; i++)
        {
            foreach (var bytes in AzureBatch.getNewMessagesNATS())
            {
                var parts = Encoding.UTF8.GetString(bytes).Split(new[] { ';' }, 5);
                int offset = Encoding.UTF8.GetByteCount(string.Join(";", parts.Take(4)) + ";");
                frames.Add((parts[0], parts[2].Length > 0 ? JObject.Parse(parts[2]) : null, bytes.Skip(offset).ToArray()));
            }
            if (frames.Count < expected) Thread.Sleep(50);
        }
        return frames;
    }

    [Fact]
    public void NatsPublishesSubscribesAndRequests()
    {
        string topic = "test." + Guid.NewGuid().ToString("N");
        Assert.Equal(0, AzureBatch.connectNATS(Nats));
        AzureBatch.getNewMessagesNATS();
        Assert.Equal(0, AzureBatch.subscribeNATS(topic));

        Assert.Equal(0, AzureBatch.publishNATS(topic, "hello"));
        Assert.Equal(0, AzureBatch.publishNATSMessage(topic, Encoding.UTF8.GetBytes("with header"), new Dictionary<string, string> { ["kind"] = "note" }));
        var frames = Received(2);
        Assert.Equal(new[] { "hello", "with header" }, frames.Select(f => Encoding.UTF8.GetString(f.data)));
        Assert.Equal((topic, "note"), (frames[1].topic, (string)frames[1].headers["kind"]));

        using (var responder = new ConnectionFactory().CreateConnection(Nats))
        using (responder.SubscribeAsync(topic + ".ask", (s, a) => responder.Publish(a.Message.Reply, Encoding.UTF8.GetBytes("answer to " + Encoding.UTF8.GetString(a.Message.Data)))))
        {
            responder.Flush();
            Assert.EndsWith(";answer to q", Encoding.UTF8.GetString(AzureBatch.requestNATS(topic + ".ask", "q", 5000)));
        }
        Assert.Empty(AzureBatch.requestNATS(topic + ".nobody", "q", 300));

        // Another URL replaces the connection; the topic is subscribed anew on it.
        Assert.Equal(0, AzureBatch.connectNATS("nats://127.0.0.1:4444"));
        Assert.Equal(0, AzureBatch.subscribeNATS(topic));
        AzureBatch.publishNATS(topic, "again");
        Assert.Equal("again", Encoding.UTF8.GetString(Received(1).Single().data));

        Assert.Equal(0, AzureBatch.unsubscribeNATS(topic));
        AzureBatch.publishNATS(topic, "lost");
        Thread.Sleep(300);
        Assert.Empty(AzureBatch.getNewMessagesNATS());
    }

    [Fact]
    public void SenmlPublishesChangedValuesAndSolverReadsThem()
    {
        string topic = "solver" + Guid.NewGuid().ToString("N");
        Assert.Equal(0, AzureBatch.connectNATS(Nats));
        AzureBatch.subscribeNATS(topic + ".b");
        AzureBatch.subscribeNATS(topic + ".c");

        AzureBatch.publishSENMLNATS(topic, new[] { "a", "b", "c" }, new[] { "W", "", "C" }, new[] { 1.0, 2.5, 7.0 }, new[] { 1.0, 0.0, 0.0 });
        Thread.Sleep(500);

        Assert.Equal(new[] { 9.0, 2.5 }, AzureBatch.getNewSolverMessagesNATS(topic + ".b", new[] { "a", "b" }, new[] { 9.0, 0.0 }));
        Assert.Equal(new[] { 7.0 }, AzureBatch.getNewSolverMessagesNATS(topic + ".c", new[] { "c" }, new[] { 0.0 }));
        Assert.Equal(new[] { 3.0 }, AzureBatch.getNewSolverMessagesNATS(topic + ".c", new[] { "c" }, new[] { 3.0 }));
        AzureBatch.unsubscribeNATS(topic + ".b");
        AzureBatch.unsubscribeNATS(topic + ".c");
    }

    [Fact]
    public void FilesTravelOverNatsInAnnouncedChunksAndThroughBlobs()
    {
        int chunk;
        using (var probe = new ConnectionFactory().CreateConnection(Nats)) chunk = (int)(probe.MaxPayload / 2);
        string topic = "files." + Guid.NewGuid().ToString("N");
        Assert.Equal(0, AzureBatch.connectNATS(Nats));
        AzureBatch.getNewMessagesNATS();
        AzureBatch.subscribeNATS(topic);
        var random = new Random(7);

        foreach (int size in new[] { chunk, chunk + chunk / 2 })
        {
            byte[] content = new byte[size];
            random.NextBytes(content);
            string source = Path.Combine(StandIn.NewTempDir(), "model.bin"), copy = Path.Combine(StandIn.NewTempDir(), "copy", "model.bin");
            File.WriteAllBytes(source, content);

            Assert.Equal(0, AzureBatch.publishFileNATS(topic, source));
            int chunks = (size + chunk - 1) / chunk;
            var frames = Received(chunks);
            Assert.Equal(chunks, frames.Count);
            foreach (var f in frames)
            {
                Assert.Equal(chunks.ToString(), (string)f.headers["chunks"]);
                Assert.Equal(0, AzureBatch.receiveBlob(copy, Encoding.UTF8.GetString(f.data), (string)f.headers["chunk"] == "1"));
            }
            Assert.Equal(content, File.ReadAllBytes(copy));
        }

        var job = JObject.Parse(AzureBatch.CreateAzureJob(Guid.NewGuid().ToString(), "pool1", "{}"));
        string location = (string)job["storageLocation"] + (string)job["sasToken"];
        Assert.Equal(0, AzureBatch.transferFileNATS(topic, TempFile("result.prn", "transferred"), location));
        var note = Received(1).Single();
        Assert.Equal("result.prn", (string)note.headers["filetransfer"]);
        string received = Path.Combine(StandIn.NewTempDir(), "result.prn");
        Assert.Equal(0, AzureBatch.receiveFile(received, (string)note.headers["filetransfer"], Encoding.UTF8.GetString(note.data)));
        Assert.Equal("transferred", File.ReadAllText(received));

        AzureBatch.HagelDeleteJob((string)job["id"]);
        Assert.Equal(-1, AzureBatch.transferFileNATS(topic, TempFile("late.prn", "x"), location));
        AzureBatch.unsubscribeNATS(topic);
    }

    [Fact]
    public void SignInStopsAtTheMissingBrowserAndLicencesAreRefused()
    {
        Assert.Equal(-1, AzureBatch.Authenticate());
        Assert.Equal("", AzureBatch.GetAccessToken());
        Assert.Equal(0, AzureBatch.ClearToken());
        Assert.Equal(-1, AzureBatch.Checkout(1, 2));
        var licences = new List<int>();
        Assert.Equal(-1, AzureBatch.LmsGetAvailableLicenses(ref licences, 10));
        Assert.Empty(licences);
        Assert.Throws<HttpRequestException>(() => AzureBatch.GetFeatureMapping());
    }
}
