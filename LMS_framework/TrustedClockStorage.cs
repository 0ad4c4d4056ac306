/*
 * Holds the on-disk persistence for trusted-clock data. AtomicFile serializes every read and write
 * of these files under one named system mutex. It keeps a .bak copy so an interrupted replacement
 * can be recovered on the next load. The birth record store keeps an HMAC-protected machine-wide
 * record of the provisioning time and the TPM reset count. The checkpoint keeps a per-user,
 * versioned snapshot of the last observed OS time and TPM lineage.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Threading;

namespace LMS_framework
{
    public static class AtomicFile
    {
        // Global lock: Ensures atomic write/load pairs execute sequentially across all threads and processes.
        private static readonly Mutex _mutex = new Mutex(false, @"Global\LMSTrustedClock_Mutex");

        public static void Write(string path, string content)
        {
            // On AbandonedMutexException the mutex is still acquired by this thread, so falling
            // through to the finally that releases it is correct.
            try { _mutex.WaitOne(); } 
            catch (AbandonedMutexException) { /* previous thread died, but we're fine */ }

            try
            {
                // Write to .tmp, then swap it in place of the current file.
                string tempPath = path + ".tmp";
                string bakPath = path + ".bak";
                // WriteAllText overwrites any .tmp left behind by an earlier interrupted write.
                File.WriteAllText(tempPath, content, System.Text.Encoding.UTF8);
                
                if (File.Exists(path))
                {
                    // Keep a backup until the new file is in place
                    if (File.Exists(bakPath)) File.Delete(bakPath);
                    // File.Move fails when the destination exists, so the old .bak is deleted
                    // first and the current file is moved away before the .tmp is moved in. If the
                    // process stops between these two moves, only the .bak remains and Load
                    // restores it.
                    File.Move(path, bakPath);
                    
                    File.Move(tempPath, path);
                    File.Delete(bakPath);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the primary file's text, or restores the primary from .bak when it is missing or
        /// unreadable. Returns null when neither yields content. Exceptions from the recovery copy
        /// or its read are not caught and reach the caller.
        /// </summary>
        public static string? Load(string path)
        {
            string bakPath = path + ".bak";
            try { _mutex.WaitOne(); } 
            catch (AbandonedMutexException) { /* previous thread died, but we're fine */ }

            try
            {
                // Primary file load
                if (File.Exists(path))
                {
                    try { return File.ReadAllText(path, System.Text.Encoding.UTF8); }
                    catch 
                    {
                        // Corrupt file? Try backup
                        if (File.Exists(bakPath)) 
                        {
                            File.Copy(bakPath, path, true);
                            File.Delete(bakPath);
                            return File.ReadAllText(path, System.Text.Encoding.UTF8);
                        }
                        // If everything fails, consume it to prevent stuck state
                        File.Delete(path);
                        return null;
                    }
                }
                
                // Recovery: if main lost, use backup
                if (File.Exists(bakPath))
                {
                    // The backup is copied over the primary and then deleted, so after a recovery
                    // only the primary remains, matching the state after a completed Write.
                    File.Copy(bakPath, path, true);
                    File.Delete(bakPath);
                    return File.ReadAllText(path, System.Text.Encoding.UTF8);
                }

                return null;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Stored machine-wide. InitialResetCount stays null when no TPM lineage was available, and the
    /// verifier then skips the reset-count comparison.
    /// </summary>
    public class TrustedClockBirthRecord
    {
        public DateTime ProvisionedAt { get; set; }
        public uint? InitialResetCount { get; set; }
        public string MachineGuid { get; set; } = null!;
    }

    public static class TrustedClockBirthRecordStore
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static string GetDir() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SYRAVEX", "TrustedClock", "v3");

        public static string GetPath() => Path.Combine(GetDir(), "provision_record.json");

        /// <summary>
        /// Every failure, from a missing file to an HMAC mismatch, returns null, so callers cannot
        /// tell a scrubbed record from a tampered or differently keyed one; only the log line
        /// differs. The presence check runs before AtomicFile.Load, so a lone .bak is not recovered
        /// here.
        /// </summary>
        public static TrustedClockBirthRecord? Load(byte[] hmacKey)
        {
            var path = GetPath();
            if (!File.Exists(path))
            {
                Logger.Info("action=clock_birth_load machine={machine} result=not_found path={path}",
                    MachineIdentity.GetBiosUuid(), path);
                return null;
            }

            string? raw = AtomicFile.Load(path);
            if (string.IsNullOrEmpty(raw))
            {
                Logger.Warn("action=clock_birth_load machine={machine} result=empty path={path}",
                    MachineIdentity.GetBiosUuid(), path);
                return null;
            }

            JObject? container;
            try { container = JObject.Parse(raw); }
            catch (Exception ex)
            {
                Logger.Warn("action=clock_birth_load machine={machine} result=corrupt detail={detail}",
                    MachineIdentity.GetBiosUuid(), ex.Message);
                return null;
            }

            var data = container["Data"] as JObject;
            var hmacStored = container["Hmac"]?.Value<string>();

            if (data == null || hmacStored == null)
            {
                Logger.Warn("action=clock_birth_load machine={machine} result=missing_fields",
                    MachineIdentity.GetBiosUuid());
                return null;
            }

            TrustedClockBirthRecord? record;
            try { record = data.ToObject<TrustedClockBirthRecord>(); }
            catch (Exception ex)
            {
                Logger.Warn("action=clock_birth_load machine={machine} result=deserialize_fail detail={detail}",
                    MachineIdentity.GetBiosUuid(), ex.Message);
                return null;
            }

            // The digest is recomputed over the re-serialized record, so it only matches when
            // deserializing and serializing again reproduces the exact JSON that was signed.
            string hmacComputed = TrustedClockProvisioner.ComputeHmac(
                hmacKey, JsonConvert.SerializeObject(record));

            if (hmacComputed != hmacStored)
            {
                Logger.Warn("action=clock_birth_hmac_fail machine={machine} reason=tamper_suspected",
                    MachineIdentity.GetBiosUuid());
                return null;
            }

            return record;
        }

        public static void CreateIfNotExists(byte[] hmacKey, TrustedClockBirthRecord record)
        {
            var path = GetPath();
            // Never overwrites: an existing file stays even if it was signed under another key,
            // and write failures are silently dropped.
            if (File.Exists(path)) return;

            try
            {
                Directory.CreateDirectory(GetDir());
                var json = JsonConvert.SerializeObject(record);
                var hmac = TrustedClockProvisioner.ComputeHmac(hmacKey, json);
                var container = new
                {
                    Data = record,
                    Hmac = hmac
                };
                AtomicFile.Write(path, JsonConvert.SerializeObject(container));
            }
            catch { /* non-fatal */ }
        }

        public static void UpdateResetCount(byte[] hmacKey, TrustedClockBirthRecord record, uint newCount)
        {
            // The caller's record is mutated before the write, so it holds newCount even when
            // writing fails and only the warning is logged.
            record.InitialResetCount = newCount;
            var json = JsonConvert.SerializeObject(record);
            var hmac = TrustedClockProvisioner.ComputeHmac(hmacKey, json);
            try
            {
                Directory.CreateDirectory(GetDir());
                var container = new { Data = record, Hmac = hmac };
                AtomicFile.Write(GetPath(), JsonConvert.SerializeObject(container));
                Logger.Info("action=clock_birth_reset_updated machine={machine} new_count={count}",
                    MachineIdentity.GetBiosUuid(), newCount);
            }
            catch (Exception ex)
            {
                Logger.Warn("action=clock_birth_update_fail machine={machine} reason={reason}",
                    MachineIdentity.GetBiosUuid(), ex.Message);
            }
        }
    }

    /// <summary>
    /// Per-user checkpoint file with a version that SaveSnapshot increments on each save. The
    /// constructor creates the directory as a side effect.
    /// </summary>
    public class TrustedClockCheckpoint
    {
        private readonly ITrustedClockStore _store;
        private readonly string _checkpointPath;

        public TrustedClockCheckpoint(ITrustedClockStore store)
        {
            _store = store;
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SYRAVEX", "TrustedClock", "v3");
            Directory.CreateDirectory(dir);
            _checkpointPath = Path.Combine(dir, "checkpoint.json");
        }

        public (ulong Version, TrustedClockSnapshot? Snapshot) LoadFull()
        {
            var json = AtomicFile.Load(_checkpointPath);
            // Version 0 with no snapshot means no checkpoint yet. Malformed JSON is not caught and
            // throws to the caller.
            if (string.IsNullOrEmpty(json)) return (0, null);

            var container = JsonConvert.DeserializeObject<CheckpointContainer>(json!);
            return (container!.Version, container.Snapshot);
        }

        public TrustedClockSnapshot? Load() => LoadFull().Snapshot;

        public void SaveSnapshot(DateTime utcNow)
        {
            var (currentVersion, snapshot) = LoadFull();
            snapshot ??= new TrustedClockSnapshot();
            snapshot.LastSeenOsUtc = utcNow;
            
            // A null store or null lineage keeps the previously saved lineage rather than clearing
            // it. Example: provisioning saves version 1, so the first SaveSnapshot writes version
            // 2.
            var lineage = _store?.GetLineage();
            if (lineage != null) snapshot.Lineage = lineage;
            
            Save(currentVersion + 1, snapshot);
        }

        internal void Save(ulong version, TrustedClockSnapshot snapshot)
        {
            var container = new CheckpointContainer { Version = version, Snapshot = snapshot };
            AtomicFile.Write(_checkpointPath, JsonConvert.SerializeObject(container));
        }

        private class CheckpointContainer
        {
            public ulong Version { get; set; }
            public TrustedClockSnapshot? Snapshot { get; set; }
        }
    }

    /// <summary>
    /// Mirrors the TPM clock info fields. Safe is true when the TPM reports a non-zero safe flag.
    /// </summary>
    public class TpmLineage
    {
        public ulong Clock { get; set; }
        public uint ResetCount { get; set; }
        public uint RestartCount { get; set; }
        public bool Safe { get; set; }
    }

    public class TrustedClockSnapshot
    {
        public DateTime LastSeenOsUtc { get; set; }
        public TpmLineage? Lineage { get; set; }
    }

    /// <summary>
    /// Hardware-bound state record whose serialized form is HMAC-protected on disk.
    /// </summary>
    public class TrustedClockRecord
    {
        public string MachineGuid { get; set; } = null!;
        /// <summary>
        /// Holds null when no EK could be read at provisioning, despite the non-null annotation.
        /// </summary>
        public string EkFingerprint { get; set; } = null!;
        public string CpuId { get; set; } = null!;
        public string BiosUuid { get; set; } = null!;
        public DateTime LastSeenOsUtc { get; set; }
    }
}
