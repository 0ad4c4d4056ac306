// Stand-in web server for the servers the project's code talks to, which cannot be had here. One
// program serves every host that .ci/run and stubs/start.sh map to 127.0.0.1: HTTPS on 443 and
// 8443 (sign-in, licences, ping), HTTP on 80 (downloads, MC3), 1777 (batch) and 9000 (ECM).
// STANDIN_DIR names the folder it works in: files/ is served under /files/, mc3/ holds the MC3
// data, records/ gets what the clients sent.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var dir = Environment.GetEnvironmentVariable("STANDIN_DIR") ?? "/tmp/standin";
Directory.CreateDirectory(Path.Combine(dir, "files"));
Directory.CreateDirectory(Path.Combine(dir, "records"));
Directory.CreateDirectory(Path.Combine(dir, "mc3"));
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "standin.crt"), Path.Combine(dir, "standin.key"));

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var port in new[] { 443, 8443 })
        k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert));
    foreach (var port in new[] { 80, 1777, 9000 })
        k.Listen(IPAddress.Loopback, port);
});
var app = builder.Build();
var records = new Records(Path.Combine(dir, "records"));

Sso.Map(app, dir, records);
Downloads.Map(app, Path.Combine(dir, "files"), records);
Mc3.Map(app, Path.Combine(dir, "mc3"), records);
// Azurite, on the port stubs/start.sh starts it on.
Batch.Map(app, "UseDevelopmentStorage=true", records);

app.Run();

/// <summary>
/// The file that parts name under root, or null when it does not exist or lies outside root.
/// </summary>
public static class DataFiles
{
    public static string Under(string root, params string[] parts)
    {
        var full = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
        return full.StartsWith(Path.GetFullPath(root)) && File.Exists(full) ? full : null;
    }
}

/// <summary>
/// Appends what the clients sent, one JSON object a line, to records/NAME.jsonl.
/// </summary>
public sealed class Records(string folder)
{
    private readonly object _lock = new();

    public void Add(string name, JsonNode entry)
    {
        lock (_lock)
            File.AppendAllText(Path.Combine(folder, name + ".jsonl"), entry.ToJsonString() + "\n");
    }
}
