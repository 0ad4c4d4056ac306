// Stand-in for the batch service ("Hagel" API v1 on port 1777), which commands other machines and
// is not rebuilt: it runs nothing. It takes calls for API version 1 only. Containers and jobs it
// creates are real containers in Azurite with SAS tokens it makes; tasks are recorded
// (records/batch-tasks.jsonl) and kept in memory with their state for polling; the task-files route
// lists the job's blobs under the task and streams one when the path names a file.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

public static class Batch
{
    private sealed class Job
    {
        public string Id;
        public bool Deleted;
        public readonly ConcurrentDictionary<string, JsonObject> Tasks = new();
    }

    public static void Map(WebApplication app, string blobConnectionString, Records records)
    {
        var blobs = new BlobServiceClient(blobConnectionString);
        var jobs = new ConcurrentDictionary<string, Job>();

        async Task<(string url, string sas)> Container(string name)
        {
            var container = blobs.GetBlobContainerClient(name);
            await container.CreateIfNotExistsAsync();
            var sas = container.GenerateSasUri(BlobContainerSasPermissions.All, DateTimeOffset.UtcNow.AddDays(2));
            return (container.Uri.ToString(), sas.Query);
        }

        // Every call names API version 1 in its API-Version header.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Connection.LocalPort != 1777 ? Results.NotFound()
            : context.HttpContext.Request.Headers["API-Version"] != "1" ? Results.BadRequest()
            : await next(context));

        api.MapPost("/containers", async (JsonObject body) =>
        {
            var (url, sas) = await Container((string)body["name"]);
            return Results.Json(new { containerUrl = url, sasToken = sas }, statusCode: 201);
        });

        api.MapDelete("/containers/{name}", async (string name) =>
            (await blobs.GetBlobContainerClient(name).DeleteIfExistsAsync()).Value ? Results.Ok() : Results.NotFound());

        api.MapPost("/jobs", async (JsonObject body) =>
        {
            var job = new Job { Id = "job-" + Guid.NewGuid().ToString("N").Substring(0, 12) };
            var (url, sas) = await Container(job.Id);
            jobs[job.Id] = job;
            records.Add("batch-jobs", new JsonObject { ["id"] = job.Id, ["request"] = body.DeepClone() });
            return Results.Json(new { id = job.Id, storageLocation = url, sasToken = sas }, statusCode: 201);
        });

        IResult WithJob(string id, Func<Job, IResult> action)
            => !jobs.TryGetValue(id, out var job) ? Results.NotFound() : job.Deleted ? Results.StatusCode(410) : action(job);

        api.MapPut("/jobs/{id}/tasks/{taskId}", (string id, string taskId, JsonObject body) => WithJob(id, job =>
        {
            job.Tasks[taskId] = new JsonObject { ["id"] = taskId, ["state"] = "active", ["cpuTime"] = 0, ["exitCode"] = null, ["error"] = null };
            records.Add("batch-tasks", new JsonObject { ["jobId"] = id, ["taskId"] = taskId, ["task"] = body.DeepClone() });
            return Results.Json(new { taskId }, statusCode: 201);
        }));

        api.MapGet("/jobs/{id}/tasks", (string id) => WithJob(id, job =>
            Results.Json(job.Tasks.OrderBy(t => t.Key).Select(t => t.Value).ToArray())));

        api.MapPost("/jobs/{id}/tasks/{taskId}/terminate", (string id, string taskId) => WithJob(id, job =>
        {
            if (!job.Tasks.TryGetValue(taskId, out var task)) return Results.NotFound();
            task["state"] = "completed";
            task["error"] = "terminated";
            return Results.Json(task);
        }));

        api.MapDelete("/jobs/{id}/tasks/{taskId}", (string id, string taskId) => WithJob(id, job =>
            job.Tasks.TryRemove(taskId, out _) ? Results.Accepted() : Results.NotFound()));

        api.MapPost("/jobs/{id}/terminate", (string id) => WithJob(id, job =>
        {
            foreach (var task in job.Tasks.Values) task["state"] = "completed";
            return Results.Json(new { id, state = "completed" });
        }));

        api.MapDelete("/jobs/{id}", async (string id) =>
        {
            if (!jobs.TryGetValue(id, out var job)) return Results.NotFound();
            job.Deleted = true;
            await blobs.GetBlobContainerClient(id).DeleteIfExistsAsync();
            return Results.Accepted();
        });

        api.MapGet("/jobs/{id}/tasks/{taskId}/files", async (string id, string taskId, string path) =>
        {
            if (!jobs.TryGetValue(id, out var job)) return Results.NotFound();
            if (job.Deleted) return Results.StatusCode(410);
            if (!job.Tasks.ContainsKey(taskId)) return Results.NotFound();
            var container = blobs.GetBlobContainerClient(id);
            var prefix = (taskId + "/" + (path ?? "").Replace('\\', '/').Trim('/')).TrimEnd('/');
            var file = container.GetBlobClient(prefix);
            if (prefix != taskId && await file.ExistsAsync())
                return Results.Stream((await file.DownloadStreamingAsync()).Value.Content, "application/octet-stream");

            var entries = new List<object>();
            await foreach (var item in container.GetBlobsByHierarchyAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.None, "/", prefix + "/", default))
            {
                var name = (item.IsPrefix ? item.Prefix : item.Blob.Name).Substring(taskId.Length + 1).TrimEnd('/');
                entries.Add(new { isDirectory = item.IsPrefix, name, url = container.Uri + "/" + (item.IsPrefix ? item.Prefix : item.Blob.Name) });
            }
            return Results.Json(entries);
        });
    }
}
