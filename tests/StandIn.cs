using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

/// <summary>
/// The stand-in web server started by stubs/start.sh: its served folder and what it recorded.
/// </summary>
internal static class StandIn
{
    public static readonly string Dir = Environment.GetEnvironmentVariable("STANDIN_DIR") ?? "/tmp/standin";

    public const string FilesUrl = "http://localhost/files/";

    // Writes a file into the served folder under a fresh name and returns that name.
    public static string Serve(string extension, byte[] content)
    {
        string name = Guid.NewGuid().ToString("N") + extension;
        File.WriteAllBytes(Path.Combine(Dir, "files", name), content);
        return name;
    }

    public static List<JObject> Records(string name)
    {
        var path = Path.Combine(Dir, "records", name + ".jsonl");
        return File.Exists(path) ? File.ReadAllLines(path).Select(JObject.Parse).ToList() : new List<JObject>();
    }

    public static string NewTempDir()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"))).FullName;
}
