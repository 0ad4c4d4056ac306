using System;
using System.IO;
using azurerestlib;
using Newtonsoft.Json.Linq;

// A host's part: create a batch job, submit one case file as task 1, poll the job's tasks, list
// the task's input files and read the case back from the job's storage.
internal class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: AzureExample.exe <case-file>");
            return 1;
        }
        string session = Guid.NewGuid().ToString();
        string job = AzureBatch.CreateAzureJob(session, "pool1", "{\"info\":\"example\"}");
        Console.WriteLine("job: " + job);
        string jobId = (string)JObject.Parse(job)["id"];

        var cases = new JArray(new JObject { ["case_path"] = Path.GetFullPath(args[0]), ["case_name"] = Path.GetFileName(args[0]) });
        Console.WriteLine("submit: " + AzureBatch.SubmitAzureBatch(session, cases.ToString(), "pool1", job, 1, 1, "", 0, 0, 0, ""));
        Console.WriteLine("poll: " + AzureBatch.PollAzureBatch(jobId));
        Console.WriteLine("files: " + string.Join(", ", AzureBatch.HagelListFilesFromTaskInDirectory(jobId, "1", "input")));
        string copy = Path.Combine(Path.GetTempPath(), jobId + "-" + Path.GetFileName(args[0]));
        Console.WriteLine("read back: " + AzureBatch.HagelGetFileFromTask(jobId, "1", "input/" + Path.GetFileName(args[0]), copy));
        return 0;
    }
}
