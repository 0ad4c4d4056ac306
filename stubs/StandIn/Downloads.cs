// Stand-in for the download, ping and ECM hosts that DownloadLib and azurerestlib call: the ping
// paths answer, /files/ serves the folder the run names, and ECM records what it is told (a
// progress report must name its session).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

public static class Downloads
{
    public static void Map(WebApplication app, string files, Records records)
    {
        app.MapGet("/mpdis/index/ssf-products.db", () => Results.Bytes(new byte[] { 0x53, 0x51, 0x4c }, "application/octet-stream"));
        app.MapGet("/ida-user/index.html", () => Results.Content("<html><body>ida-user</body></html>", "text/html"));

        var types = new FileExtensionContentTypeProvider();
        app.MapGet("/files/{**path}", (string path) =>
        {
            var full = DataFiles.Under(files, path);
            if (full == null) return Results.NotFound();
            return Results.File(full, types.TryGetContentType(full, out var type) ? type : "application/octet-stream");
        });

        // Generic calls: any method is recorded with its body (or its form's fields and files) and answered.
        app.Map("/calls/{**path}", async (HttpRequest request, string path) =>
        {
            var entry = new JsonObject { ["method"] = request.Method, ["path"] = path };
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                entry["fields"] = new JsonObject(form.Select(f => KeyValuePair.Create(f.Key, (JsonNode)JsonValue.Create((string)f.Value))));
                entry["files"] = new JsonArray(form.Files.Select(f => (JsonNode)JsonValue.Create(f.FileName)).ToArray());
            }
            else entry["body"] = await new StreamReader(request.Body).ReadToEndAsync();
            records.Add("calls", entry);
            return Results.Text(request.Method + " received");
        });

        // A progress report that names no session is refused.
        app.MapPost("/esbo/ReportDownloadProgress", async (HttpRequest request) =>
        {
            var report = await JsonNode.ParseAsync(request.Body);
            if (string.IsNullOrEmpty((string)report["session_id"])) return Results.BadRequest();
            records.Add("progress", report);
            return Results.Ok();
        });
        app.MapPost("/esbo/StartSimulation", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var simId = Guid.NewGuid().ToString();
            body["sim_id"] = simId;
            records.Add("simulations", body);
            return Results.Json(new { sim_id = simId });
        });
        app.MapPost("/esbo/EndSimulation", async (HttpRequest request) =>
        {
            records.Add("simulations", await JsonNode.ParseAsync(request.Body));
            return Results.Ok();
        });
    }
}
