/*
 * A command-line bootstrap with two modes, chosen by the first argument. With "--import" it copies
 * an offline license file into the cache directory through HttpCacheHelper. Otherwise it reads
 * credentials from environment variables and seeds a token through Auth. Each path prints progress
 * to stdout and errors to stderr, and returns 0 on success or 1 on failure as the process exit
 * code. When seeding fails, the last lines of the current log are echoed to help with diagnosis.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LMS_framework;

/// <summary>
/// Bootstrap tool that logs in once with test credentials and seeds the token,
/// so that LMS can start without human interaction thereafter.
///
/// Usage:
///   set LMS_TEST_USERNAME=... LMS_TEST_PASSWORD=...
///   SeedLmsToken.exe [baseDirectory]
///
/// Offline import:
///   SeedLmsToken.exe --import &lt;path-to-.syravex-license&gt; [--env Production|Development|...]
/// </summary>
internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Only an exact "--import" in first position selects import; any other first argument is
        // taken by Seed as the base directory.
        if (args.Length > 0 && args[0] == "--import")
        {
            return Import(args);
        }

        return await Seed(args);
    }

    private static int Import(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: SeedLmsToken.exe --import <path-to-.syravex-license> [--env Production|Development|...]");
            return 1;
        }

        string licensePath = args[1];
        string env = "Production";
        // The loop stops before the last argument so args[i + 1] always exists, which means a
        // trailing "--env" with no value is ignored and env stays "Production". For example,
        // ["--import", "a.lic", "--env", "Development"] matches at i = 2 and sets env to
        // "Development".
        for (int i = 2; i < args.Length - 1; i++)
        {
            if (args[i] == "--env")
            {
                env = args[i + 1];
                i++;
            }
        }

        if (!File.Exists(licensePath))
        {
            Console.Error.WriteLine("ERROR: File not found: " + licensePath);
            return 1;
        }

        // Initialize is called with env before CacheDirectory is printed and before
        // ImportOfflineToken runs.
        HttpCacheHelper.Initialize(env);
        Console.WriteLine($"[import-offline] environment : {env}");
        Console.WriteLine($"[import-offline] target dir  : {HttpCacheHelper.CacheDirectory}");
        Console.WriteLine($"[import-offline] license file: {licensePath}");

        bool ok = HttpCacheHelper.ImportOfflineToken(licensePath);
        if (ok)
        {
            Console.WriteLine("[import-offline] OK  offline token imported");
            return 0;
        }

        Console.Error.WriteLine("[import-offline] ERROR  import failed — check the file is a valid .syravex-license JWT");
        return 1;
    }

    private static async Task<int> Seed(string[] args)
    {
        string baseDir = args.Length > 0
            ? args[0]
            : AppDomain.CurrentDomain.BaseDirectory;

        string username = Environment.GetEnvironmentVariable("LMS_TEST_USERNAME");
        string password = Environment.GetEnvironmentVariable("LMS_TEST_PASSWORD");

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Console.Error.WriteLine("ERROR: LMS_TEST_USERNAME and LMS_TEST_PASSWORD must be set.");
            return 1;
        }

        Console.WriteLine($"[seed-token] base directory : {baseDir}");
        Console.WriteLine($"[seed-token] username       : {username}");

        // The using block disposes Auth on both the success and the failure return.
        using (Auth auth = new Auth(baseDir))
        {
            int rc = await auth.SeedTestTokenAsync(username, password).ConfigureAwait(false);

            if (rc == 0)
            {
                Console.WriteLine("[seed-token] OK  token seeded — LMS can now run without interactive login");
                return 0;
            }

            Console.Error.WriteLine($"[seed-token] ERROR  seeding failed (code={rc})");
            // The log path is read from LoggingHelper only after the failed attempt.
            PrintLogTail(LoggingHelper.CurrentLogFilePath);
            return 1;
        }
    }

    private static void PrintLogTail(string logPath)
    {
        if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath))
        {
            Console.Error.WriteLine("             Log not found: " + logPath);
            return;
        }

        Console.Error.WriteLine("             Log: " + logPath);
        try
        {
            string[] lines = File.ReadAllLines(logPath);
            int skip = Math.Max(0, lines.Length - 20);
            for (int i = skip; i < lines.Length; i++)
                Console.Error.WriteLine("             " + lines[i]);
        }
        catch (Exception ex)
        {
            // Read errors are written out instead of thrown, so Seed still returns 1.
            Console.Error.WriteLine("             Could not read log: " + ex.Message);
        }
    }
}
