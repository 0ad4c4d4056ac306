using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LMS_framework;
using Newtonsoft.Json.Linq;
using Xunit;

public class ClientLoggerTests
{
    // Records each POST body and answers with the next status code from the queue (200 when empty).
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly ConcurrentQueue<int> Statuses = new ConcurrentQueue<int>();
        public readonly List<JObject> Bodies = new List<JObject>();
        public string Url { get; }

        public Listener()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/telemetry/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var body = JObject.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                body["auth"] = ctx.Request.Headers["Authorization"];
                int status = Statuses.TryDequeue(out var s) ? s : 200;
                if (status == 200) lock (Bodies) Bodies.Add(body);
                ctx.Response.StatusCode = status;
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private static ClientLogger Create(NLog.Logger logger, string url, int maxBatch) => new ClientLogger(
        logger, "api-provider", () => Task.FromResult("tok"), () => url, true,
        TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(50), maxBatch);

    [Fact]
    public void SendsBatchesOfMaxBatchAndFlushesOnDispose()
    {
        using var listener = new Listener();
        var logger = LoggingHelper.ConfigureLogger("ClientLoggerTest", "UnitTest", "Batch");
        var client = Create(logger, listener.Url, 2);
        for (int i = 0; i < 5; i++) logger.Info("event {n}", i);
        logger.Debug("below the level");
        client.Dispose();
        logger.Info("after dispose");

        Assert.Equal(new[] { 2, 2, 1 }, listener.Bodies.Select(b => ((JArray)b["events"]).Count));
        Assert.All(listener.Bodies, b => Assert.Equal(("api-provider", "Bearer tok"), ((string)b["provider"], (string)b["auth"])));
        Assert.Equal(Enumerable.Range(0, 5).Select(i => $"event {i}"),
            listener.Bodies.SelectMany(b => b["events"]).Select(e => (string)e["message"]));
    }

    [Fact]
    public async Task FailedSendKeepsEventsForTheNextFlush()
    {
        using var listener = new Listener();
        listener.Statuses.Enqueue(500);
        var logger = LoggingHelper.ConfigureLogger("ClientLoggerTest", "UnitTest", "Retry");
        var client = Create(logger, listener.Url, 10);
        logger.Warn("security event");
        client.TriggerImmediate();
        await Task.Delay(1000);
        Assert.Empty(listener.Bodies);
        Assert.True(listener.Statuses.IsEmpty);

        client.TriggerImmediate();
        await Task.Delay(1000);
        client.Dispose();

        var body = Assert.Single(listener.Bodies);
        Assert.Equal("security event", (string)body["events"][0]["message"]);
    }
}
