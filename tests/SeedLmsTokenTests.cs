using System;
using System.Diagnostics;
using System.IO;
using LMS_framework;
using Xunit;

// SeedLmsToken as its users start it: the built SeedLmsToken.exe under Mono, in its own folder
// beside LMS_framework.dll.config (the local sign-in stand-in). Runs inside stubs/with-keyring.sh.
public class SeedLmsTokenTests
{
    private static readonly string ExeDir = Path.GetFullPath(
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../SeedLmsToken/bin/Debug/net48"));

    private static (int, string) Run(string args, string user = "", string password = "")
    {
        var start = new ProcessStartInfo("mono", "SeedLmsToken.exe " + args)
        {
            WorkingDirectory = ExeDir, UseShellExecute = false, RedirectStandardOutput = true
        };
        // Both variables are always set, even to "", so values from the test process don't reach
        // the tool.
        start.EnvironmentVariables["LMS_TEST_USERNAME"] = user;
        start.EnvironmentVariables["LMS_TEST_PASSWORD"] = password;
        using var process = Process.Start(start);
        // Output is read before WaitForExit so a full pipe can't block the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void SeedsTheStandInUserAndImportsAnOfflineLicenceForTheChosenEnvironment()
    {
        var (rc, output) = Run("", "lms.tester", "seed-me-1");
        Assert.Equal(0, rc);
        Assert.Contains("[seed-token] OK  token seeded", output);

        string dir = StandIn.NewTempDir();
        string licence = Path.Combine(dir, "a.syravex-license"), jwt = $"h.{Guid.NewGuid():N}.s";
        File.WriteAllText(licence, jwt);
        // --env Local picks the cache that Initialize("Local") opens below.
        Assert.Equal(0, Run($"--import {licence} --env Local").Item1);
        HttpCacheHelper.Initialize("Local");
        Assert.Equal(jwt, HttpCacheHelper.GetPlannedOfflineToken());

        // A missing licence file exits with 1.
        Assert.Equal(1, Run($"--import {Path.Combine(dir, "missing")} --env Local").Item1);
    }
}
