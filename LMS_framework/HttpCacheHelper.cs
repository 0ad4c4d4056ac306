/*
 * Stores per-key session records and offline access tokens as DPAPI-encrypted files, a plain-text
 * planned offline token, and unencrypted .pending marker files, all in one cache directory chosen
 * by Initialize. Each public method except Initialize and ImportOfflineToken takes the same named
 * system mutex around its file work, so readers and writers in different processes never
 * interleave; ImportOfflineToken reaches the mutex through SavePlannedOfflineToken. Writers fill a
 * .tmp file and swap it in through a .bak copy. Readers use that .bak to recover when the main
 * file is missing or unreadable, and delete files they cannot decrypt. Initialize must run before
 * any other call, because every path is built from CacheDirectory.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LMS_framework
{
    /// <summary>
    /// Persists session state in a local cache directory.
    ///
    /// File types (file names are the SHA-256 hex digest of the key):
    ///   &lt;hash&gt;.session        — DPAPI-encrypted session JSON
    ///   &lt;hash&gt;.offline        — DPAPI-encrypted raw access token (offline fallback only)
    ///
    /// Cache directory layout:
    ///   Production → %LocalAppData%\SYRAVEX\LMS\
    ///   other      → %LocalAppData%\SYRAVEX\LMS\Sessions\&lt;environment&gt;\
    /// </summary>
    public static class HttpCacheHelper
    {
        // All instances across all processes share this one mutex.
        // Global\ prefix (not Local\) ensures cross-process/cross-session coordination.
        private static readonly string MutexName = @"Global\LMS_Cache_Mutex";

        // I/O retry tuning — keep small so callers don't stall noticeably
        private const int MaxIoRetries = 3;
        /// <summary>
        /// With MaxIoRetries at 3, a failing save makes four write attempts with three 40 ms
        /// pauses, so it sleeps about 120 ms in total before the last exception reaches the caller.
        /// </summary>
        private const int IoRetryDelayMs = 40;

        /// <summary>
        /// This is null until Initialize runs. Path.Combine throws on a null segment, so
        /// path-building calls made before Initialize fail instead of writing somewhere else.
        /// </summary>
        public static string CacheDirectory { get; private set; }

        public static void Initialize(string environment)
        {
            // The comparison is exact and case-sensitive, so any other string, including
            // "production", gets its own Sessions subfolder named after it.
            if (environment == "Production")
            {
                CacheDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SYRAVEX", "LMS");
            }
            else
            {
                CacheDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SYRAVEX", "LMS", "Sessions", environment);
            }

            // CreateDirectory also creates any missing SYRAVEX and LMS parent folders.
            if (!Directory.Exists(CacheDirectory))
                Directory.CreateDirectory(CacheDirectory);
        }

        /// <summary>
        /// Deletes all session and offline-token files (including backups and temp files)
        /// for this environment. Call when the user explicitly wants a clean slate.
        /// </summary>
        public static void ClearAllCache()
        {
            // WaitOne has no timeout, so this blocks until no other process holds the cache mutex.
            using var mutex = new Mutex(false, MutexName);
            // If a previous owner exited without releasing the mutex, WaitOne still grants
            // ownership and signals it with AbandonedMutexException. Swallowing the exception lets
            // the call go on while holding the mutex, which the finally block then releases; the
            // other methods repeat this pattern.
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                // Only these six patterns are matched, so .pending markers and
                // planned_offline.token are left in place by a clear.
                foreach (var f in Directory.GetFiles(CacheDirectory, "*.session")
                                          .Concat(Directory.GetFiles(CacheDirectory, "*.session.bak"))
                                          .Concat(Directory.GetFiles(CacheDirectory, "*.session.tmp"))
                                          .Concat(Directory.GetFiles(CacheDirectory, "*.offline"))
                                          .Concat(Directory.GetFiles(CacheDirectory, "*.offline.bak"))
                                          .Concat(Directory.GetFiles(CacheDirectory, "*.offline.tmp")))
                {
                    // A failure on one file is written to stderr and skipped, so one locked file
                    // does not stop the rest from being deleted.
                    try { File.Delete(f); }
                    catch (Exception ex) { Console.Error.WriteLine($"Failed to delete cache file '{f}': {ex}"); }
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        // ------------------------------------------------------------------ //
        // Offline token (DPAPI encrypted)                                      //
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Saves a DPAPI-encrypted offline token under the given key.
        /// </summary>
        public static void SaveOfflineToken(string key, string rawAccessToken)
        {
            string filePath = GetOfflineTokenFilePath(key);
            string tempPath = filePath + ".tmp";
            string backupPath = filePath + ".bak";
            // Encryption runs before the mutex is taken, so the lock covers only file operations.
            // With CurrentUser scope, only the same Windows account can decrypt the result.
            byte[] encryptedToken = ProtectData(Encoding.UTF8.GetBytes(rawAccessToken));

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                // The loop has no exit condition. It ends by the return on success, or by the
                // exception once attempt reaches MaxIoRetries, when the filter below stops
                // catching.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // New bytes go to .tmp first, so the main file is never left partly
                        // written.
                        File.WriteAllBytes(tempPath, encryptedToken);
                        if (File.Exists(filePath))
                        {
                            // A stale .bak from an interrupted earlier save is removed first,
                            // because File.Move fails when the destination exists.
                            if (File.Exists(backupPath)) File.Delete(backupPath);
                            // Between this move and the next, only the .bak holds the previous
                            // token. If the process stops here, GetOfflineToken restores from it.
                            File.Move(filePath, backupPath);
                            File.Move(tempPath, filePath);
                            // After a successful swap the backup is removed, so a .bak left on
                            // disk means a save was interrupted.
                            File.Delete(backupPath);
                        }
                        else
                        {
                            File.Move(tempPath, filePath);
                        }
                        return;
                    }
                    catch when (attempt < MaxIoRetries) { Thread.Sleep(IoRetryDelayMs); }
                }
            }
            finally
            {
                // Releasing in finally frees the mutex for other processes even when the last
                // retry's exception escapes.
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Retrieves the decrypted offline token stored under the given key.
        /// Returns null if no token is stored or decryption fails.
        /// </summary>
        public static string GetOfflineToken(string key)
        {
            string filePath = GetOfflineTokenFilePath(key);
            string backupPath = filePath + ".bak";

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                // There are at most two passes. A pass that restores the main file from .bak
                // continues, and the next pass reads the restored copy.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (!File.Exists(filePath))
                    {
                        // When both the main file and the .bak are absent, nothing is stored, so
                        // null is returned without touching the disk.
                        if (!File.Exists(backupPath)) return null;
                        // The restore copies .bak over the main path and then deletes .bak,
                        // reversing the writer's interrupted swap; continue re-enters the loop to
                        // read it.
                        try { File.Copy(backupPath, filePath, overwrite: true); File.Delete(backupPath); continue; }
                        catch { return null; }
                    }

                    try
                    {
                        byte[] encryptedToken = File.ReadAllBytes(filePath);
                        // Unprotect throws for damaged data or data protected under another
                        // account, which sends control to the catch below.
                        return Encoding.UTF8.GetString(UnprotectData(encryptedToken));
                    }
                    catch
                    {
                        // Only a failure on the first pass may fall back to .bak. For example,
                        // pass 0 fails to decrypt and a .bak exists, so it is restored; if pass 1
                        // also fails, the main file is deleted and null is returned.
                        if (attempt == 0 && File.Exists(backupPath))
                        {
                            try { File.Copy(backupPath, filePath, overwrite: true); File.Delete(backupPath); }
                            catch { return null; }
                            continue;
                        }
                        // Delete errors are ignored because the result is null either way; a later
                        // read then finds the file gone.
                        try { File.Delete(filePath); } catch { }
                        return null;
                    }
                }
                // Reached only when the second pass ends in a continue after a restore, with no
                // read done.
                return null;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        // ------------------------------------------------------------------ //
        // File path helpers                                                    //
        // ------------------------------------------------------------------ //

        private static string GetCacheFilePath(string key)
        {
            // SHA-256 of the UTF-8 key gives 32 bytes, written as 64 lowercase hex characters. Any
            // key, even one with path characters, therefore becomes a fixed-length, valid file
            // name.
            byte[] keyBytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
            var sb = new StringBuilder(keyBytes.Length * 2);
            for (int i = 0; i < keyBytes.Length; i++) sb.Append(keyBytes[i].ToString("x2"));
            return Path.Combine(CacheDirectory, sb.ToString() + ".session");
        }

        /// <summary>
        /// This uses the same digest as GetCacheFilePath, so a key's session file and offline file
        /// share a base name and differ only by extension.
        /// </summary>
        private static string GetOfflineTokenFilePath(string key)
        {
            byte[] keyBytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
            var sb = new StringBuilder(keyBytes.Length * 2);
            for (int i = 0; i < keyBytes.Length; i++) sb.Append(keyBytes[i].ToString("x2"));
            return Path.Combine(CacheDirectory, sb.ToString() + ".offline");
        }

        /// <summary>
        /// There is no extra entropy, so the data is bound only to the Windows user account, not to
        /// this application.
        /// </summary>
        private static byte[] ProtectData(byte[] data) =>
            ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

        private static byte[] UnprotectData(byte[] data) =>
            ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

        // ------------------------------------------------------------------ //
        // Session info (DPAPI-encrypted JSON)                                  //
        //                                                                      //
        // Fields: Uuid, SessionId, Pids, ProcessNames, MachineId               //
        // ------------------------------------------------------------------ //

        public static void SaveSessionInfo(string uuidString, string sessionId, List<int> pids, List<string> processNames, string machineId = null)
        {
            string filePath = GetCacheFilePath(uuidString);
            string tempPath = filePath + ".tmp";
            string backupPath = filePath + ".bak";
            // Guid.Parse throws FormatException for a string that is not a GUID before the mutex
            // is taken, so nothing is written. A null machineId is stored as an empty string.
            string json = JsonConvert.SerializeObject(new SessionEntry { Uuid = Guid.Parse(uuidString), SessionId = sessionId, Pids = pids, ProcessNames = processNames, MachineId = machineId ?? "" });
            byte[] jsonBytes = ProtectData(Encoding.UTF8.GetBytes(json));

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                // This uses the same retry and .tmp/.bak swap as SaveOfflineToken, and
                // GetSessionInfo depends on the .bak in the same way.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        File.WriteAllBytes(tempPath, jsonBytes);
                        if (File.Exists(filePath))
                        {
                            if (File.Exists(backupPath)) File.Delete(backupPath);
                            File.Move(filePath, backupPath);
                            File.Move(tempPath, filePath);
                            File.Delete(backupPath);
                        }
                        else
                        {
                            File.Move(tempPath, filePath);
                        }
                        return;
                    }
                    catch when (attempt < MaxIoRetries) { Thread.Sleep(IoRetryDelayMs); }
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Json.NET uses the property names as JSON keys. Renaming a property makes existing files
        /// load with that field left at its default.
        /// </summary>
        private class SessionEntry
        {
            public Guid Uuid { get; set; }
            public string SessionId { get; set; }
            public List<int> Pids { get; set; }
            public List<string> ProcessNames { get; set; }
            public string MachineId { get; set; }
        }

        /// <summary>
        /// Returns four nulls when no readable entry exists. Recovery follows the same two-pass
        /// .bak fallback as GetOfflineToken.
        /// </summary>
        public static (string sessionId, List<int> pids, List<string> processNames, string machineId) GetSessionInfo(string uuidString)
        {
            string filePath = GetCacheFilePath(uuidString);
            string backupPath = filePath + ".bak";

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (!File.Exists(filePath))
                    {
                        if (!File.Exists(backupPath)) return (null, null, null, null);
                        try { File.Copy(backupPath, filePath, overwrite: true); File.Delete(backupPath); continue; }
                        catch { return (null, null, null, null); }
                    }

                    try
                    {
                        byte[] encryptedEntry = File.ReadAllBytes(filePath);
                        var entry = JsonConvert.DeserializeObject<SessionEntry>(Encoding.UTF8.GetString(UnprotectData(encryptedEntry)));
                        // entry is null when the decrypted text is the JSON literal null. The
                        // tuple is then all nulls and the file is kept.
                        return (entry?.SessionId, entry?.Pids, entry?.ProcessNames, entry?.MachineId);
                    }
                    catch
                    {
                        if (attempt == 0 && File.Exists(backupPath))
                        {
                            try { File.Copy(backupPath, filePath, overwrite: true); File.Delete(backupPath); }
                            catch { return (null, null, null, null); }
                            continue;
                        }
                        // An entry that still cannot be read is deleted, so later calls and
                        // IterateSessionInfos no longer see it.
                        try { File.Delete(filePath); } catch { }
                        return (null, null, null, null);
                    }
                }
                return (null, null, null, null);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The main file and any leftover .bak are removed, so the reader cannot restore the
        /// session; a leftover .tmp for this key is kept.
        /// </summary>
        public static void RemoveSessionInfo(string uuidString)
        {
            // Any .pending marker for the same UUID is not touched here; RemovePendingCheckout
            // deletes it.
            string filePath = GetCacheFilePath(uuidString);
            string backupPath = filePath + ".bak";

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Enumerates all valid cached sessions.
        /// Each entry is (uuid, sessionId, pids, processNames, machineId).
        /// </summary>
        public static IEnumerable<(Guid uuid, string sessionId, List<int> pids, List<string> processNames, string machineId)> IterateSessionInfos()
        {
            // Results are gathered while the mutex is held and returned after it is released, so
            // callers enumerate a snapshot without holding the lock.
            var results = new List<(Guid, string, List<int>, List<string>, string)>();

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                // The pattern does not match .bak or .tmp files, so a session whose main file is
                // missing after an interrupted save is not listed until GetSessionInfo restores
                // it.
                foreach (var file in Directory.GetFiles(CacheDirectory, "*.session"))
                {
                    SessionEntry entry;
                    try
                    {
                        byte[] encryptedEntry = File.ReadAllBytes(file);
                        entry = JsonConvert.DeserializeObject<SessionEntry>(Encoding.UTF8.GetString(UnprotectData(encryptedEntry)));
                    }
                    catch
                    {
                        // Unlike GetSessionInfo, no .bak recovery is tried; an undecryptable file
                        // is simply deleted.
                        try { File.Delete(file); } catch { }
                        continue;
                    }
                    // Entries with a null SessionId stay on disk but are left out of the results.
                    if (entry != null && entry.SessionId != null)
                        results.Add((entry.Uuid, entry.SessionId, entry.Pids, entry.ProcessNames, entry.MachineId));
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            return results;
        }

        // ------------------------------------------------------------------ //
        // Planned offline token (single global file per environment)           //
        // Separate from the per-key offline tokens.                            //
        // Raw JWT format, no DPAPI.                                            //
        // ------------------------------------------------------------------ //

        private static string PlannedOfflineTokenPath =>
            Path.Combine(CacheDirectory, "planned_offline.token");

        /// <summary>Saves a pre-provisioned JWT as this environment's planned offline token.</summary>
        public static void SavePlannedOfflineToken(string rawJwt)
        {
            // Unlike the per-key files, this token is neither encrypted nor backed up.
            string filePath = PlannedOfflineTokenPath;
            string tempPath = filePath + ".tmp";

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                File.WriteAllText(tempPath, rawJwt, Encoding.UTF8);
                // The old file is deleted before the move. If the process stops in between, only
                // the .tmp remains, and GetPlannedOfflineToken does not read it.
                if (File.Exists(filePath)) File.Delete(filePath);
                File.Move(tempPath, filePath);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>Returns the stored planned offline JWT, or null if none.</summary>
        public static string GetPlannedOfflineToken()
        {
            string filePath = PlannedOfflineTokenPath;
            // The unlocked check skips taking the mutex when no file exists. The check is repeated
            // under the lock in case the file was removed in between.
            if (!File.Exists(filePath)) return null;

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            // Trim drops surrounding whitespace and line breaks, and any read error gives null.
            try { return File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.UTF8).Trim() : null; }
            catch { return null; }
            finally { mutex.ReleaseMutex(); }
        }

        /// <summary>
        /// Imports a planned offline token from a file path supplied by the caller.
        /// The file must contain a JWT (exactly two '.' separators).
        /// </summary>
        public static bool ImportOfflineToken(string sourceFilePath)
        {
            try
            {
                // Any exception below, including one from SavePlannedOfflineToken, makes the
                // method return false.
                if (!File.Exists(sourceFilePath)) return false;
                string jwt = File.ReadAllText(sourceFilePath, Encoding.UTF8).Trim();
                // Only the dot count is checked. For example, "aaa.bbb.ccc" passes, while
                // "aaa.bbb" and "a.b.c.d" fail; the segments are not decoded.
                if (string.IsNullOrEmpty(jwt) || jwt.Count(c => c == '.') != 2) return false;
                SavePlannedOfflineToken(jwt);
                return true;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ //
        // Pending-checkout intent files                                        //
        //                                                                      //
        // A .pending file marks a checkout whose session registration may not  //
        // have completed, so that it can later be found as an orphan candidate.//
        // ------------------------------------------------------------------ //

        private static string GetPendingCheckoutPath(string uuidString) =>
            Path.Combine(CacheDirectory, uuidString + ".pending");

        /// <summary>
        /// Writes a .pending intent file for the given UUID (flushed to disk).
        /// </summary>
        public static void SavePendingCheckout(string uuidString)
        {
            // The file name is the UUID string itself, not hashed like the session files, and the
            // content is not encrypted.
            string filePath = GetPendingCheckoutPath(uuidString);

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                byte[] data = Encoding.UTF8.GetBytes(uuidString);
                // FileMode.Create replaces an existing marker. WriteThrough together with
                // Flush(true) pushes the bytes to disk before returning, so the marker survives a
                // crash right after checkout.
                using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write,
                                              FileShare.None, 4096, FileOptions.WriteThrough);
                fs.Write(data, 0, data.Length);
                fs.Flush(flushToDisk: true);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Deletes the .pending file for the given UUID.
        /// </summary>
        public static void RemovePendingCheckout(string uuidString)
        {
            string filePath = GetPendingCheckoutPath(uuidString);

            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                // A missing marker makes this a no-op.
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns all UUIDs that have a .pending file.
        /// These represent checkouts whose session registration may not have
        /// completed (i.e. orphan candidates).
        /// </summary>
        public static IEnumerable<string> GetAllPendingCheckouts()
        {
            using var mutex = new Mutex(false, MutexName);
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }

            try
            {
                var results = new List<string>();
                foreach (var file in Directory.GetFiles(CacheDirectory, "*.pending"))
                {
                    try
                    {
                        // The UUID comes from the file's content, not its name. A marker that is
                        // empty or holds only whitespace is skipped.
                        string uuid = File.ReadAllText(file).Trim();
                        if (!string.IsNullOrEmpty(uuid))
                            results.Add(uuid);
                    }
                    catch { /* unreadable entry — skip */ }
                }
                // The list is built fully inside the lock; the finally block releases the mutex
                // after this return value is set.
                return results;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

    }
}
