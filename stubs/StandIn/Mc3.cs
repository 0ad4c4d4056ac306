// Stand-in for the MC3 cloud that elveNia's connector talks to: the config server (/mc3/config),
// the sign-in (/mc3/auth) and the MC3 API (/mc3/api), which serves what the run put under
// STANDIN_DIR/mc3 (user.json, projects.json, projects/{id}/designmodels.json,
// designmodels/{id}/revisions.json, designmodels/{id}/revisions/{n}/entities.json and
// .../attachments/{entityId}/{name}) and records the transactions it is sent.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

public static class Mc3
{
    public static void Map(WebApplication app, string data, Records records)
    {
        var tokens = new ConcurrentDictionary<string, string>();
        var transactions = new ConcurrentDictionary<string, string>();

        app.MapGet("/mc3/config", (HttpRequest r) => Results.Json(new
        {
            authUrl = $"http://{r.Host}/mc3/auth",
            mc3ApiUrl = $"http://{r.Host}/mc3/api",
        }));

        app.MapPost("/mc3/auth/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]))
                return Results.Json(new { error = "invalid_request" }, statusCode: 400);
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = form["client_id"];
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, scope = (string)form["scope"] });
        });

        string Bearer(HttpRequest r) => r.Headers.Authorization.ToString().Replace("Bearer ", "");

        app.MapPost("/mc3/auth/logout", (HttpRequest r) => tokens.TryRemove(Bearer(r), out _) ? Results.Ok() : Results.Unauthorized());

        var api = app.MapGroup("/mc3/api").AddEndpointFilter(async (context, next) =>
            tokens.ContainsKey(Bearer(context.HttpContext.Request)) ? await next(context) : Results.Unauthorized());

        string DataFile(params string[] parts) => DataFiles.Under(data, parts);

        api.MapGet("/designmodels/{dm}/revisions/{rev}/entities", (string dm, string rev, string types) =>
        {
            var file = DataFile("designmodels", dm, "revisions", rev, "entities.json");
            if (file == null) return Results.NotFound();
            var wanted = (types ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var entities = JsonNode.Parse(File.ReadAllText(file)).AsArray()
                .Where(e => wanted.Length == 0 || wanted.Contains((string)e["EntityType"]))
                .Select(e => e.DeepClone());
            return Results.Text(new JsonArray(entities.ToArray()).ToJsonString(), "application/json");
        });

        api.MapGet("/designmodels/{dm}/revisions/{rev}/entities/{type}/{id}/attachments/{name}", (string dm, string rev, string id, string name) =>
        {
            var file = DataFile("designmodels", dm, "revisions", rev, "attachments", id, name);
            return file == null ? Results.NotFound() : Results.File(file, "application/octet-stream");
        });

        api.MapPost("/designmodels/{dm}/transactions", async (HttpRequest r, string dm) =>
        {
            var id = Guid.NewGuid().ToString();
            transactions[id] = "Open";
            records.Add("mc3-transactions", new JsonObject { ["action"] = "start", ["designModelId"] = dm, ["transactionId"] = id, ["body"] = await JsonNode.ParseAsync(r.Body) });
            return Results.Json(new { id });
        });

        api.MapGet("/designmodels/{dm}/transactions/{tr}", (string dm, string tr) =>
            transactions.TryGetValue(tr, out var status) ? Results.Json(new { id = tr, status }) : Results.NotFound());

        api.MapPut("/designmodels/{dm}/transactions/{tr}/entities", async (HttpRequest r, string dm, string tr) =>
        {
            if (!transactions.TryGetValue(tr, out var status) || status != "Open")
                return Results.Json(new { error = "transaction is not open" }, statusCode: 409);
            var body = (await JsonNode.ParseAsync(r.Body)).AsArray();
            records.Add("mc3-transactions", new JsonObject { ["action"] = "update", ["designModelId"] = dm, ["transactionId"] = tr, ["body"] = body });
            return Results.Json(new { updated = body.Select(e => (string)e["EntityId"]).ToArray() });
        });

        api.MapPost("/designmodels/{dm}/transactions/{tr}/end", (string dm, string tr) =>
        {
            if (!transactions.TryUpdate(tr, "Ended", "Open")) return Results.Json(new { error = "transaction is not open" }, statusCode: 409);
            records.Add("mc3-transactions", new JsonObject { ["action"] = "end", ["designModelId"] = dm, ["transactionId"] = tr });
            return Results.Ok();
        });

        // Everything else the API serves is a JSON file under the data folder, named by its path.
        api.MapGet("/{**path}", (string path) =>
        {
            var file = DataFile(path + ".json");
            return file == null ? Results.NotFound() : Results.File(file, "application/json");
        });
    }
}
