/*
 * Sets up NLog to write Info-and-above messages to a size-rolled log file in a per-environment
 * folder, and returns a named logger.
 */
using NLog;
using NLog.Targets;
using System;
using System.IO;

namespace LMS_framework
{
    public static class LoggingHelper
    {
        /// <summary>
        /// This is overwritten on each ConfigureLogger call, so it names the file of the most
        /// recent configuration.
        /// </summary>
        public static string CurrentLogFilePath { get; private set; }

        /// <summary>
        /// Configures and returns an NLog Logger.
        /// Log directory: %LocalAppData%\SYRAVEX\Logs\LMS\{environment}\{logFileName}.log
        /// </summary>
        public static Logger ConfigureLogger(string logFileName, string environment, string loggerName = null)
        {
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SYRAVEX", "Logs", "LMS", environment);

            if (!Directory.Exists(baseDir))
                Directory.CreateDirectory(baseDir);

            CurrentLogFilePath = Path.Combine(baseDir, $"{logFileName}.log");

            var config = new NLog.Config.LoggingConfiguration();

            // Once the file passes 10,000,000 bytes it is rolled into numbered archives beside it,
            // and at most two archives are kept.
            var fileTarget = new FileTarget("logfile")
            {
                FileName           = CurrentLogFilePath,
                Layout             = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
                ArchiveFileName    = Path.Combine(baseDir, logFileName + ".{#}.log"),
                ArchiveNumbering   = ArchiveNumberingMode.Rolling,
                MaxArchiveFiles    = 2,
                ArchiveAboveSize   = 10_000_000,
                KeepFileOpen       = false,
                ConcurrentWrites   = true,
                CreateDirs         = true
            };

            // Debug and Trace messages are dropped.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget);
            // Assigning a whole new configuration replaces any earlier one, so targets from a
            // previous call stop receiving messages.
            LogManager.Configuration = config;

            return LogManager.GetLogger(loggerName ?? "DefaultLogger");
        }
    }
}
