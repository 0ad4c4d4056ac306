/*
 * Decides whether the trusted-clock state on this machine can be trusted. It returns 0 on success,
 * -1 when provisioning fails, -57 on an integrity failure, -59 when the OS clock moved backwards,
 * and -3 when the OS reports too little elapsed time compared with the TPM. Verify opens the TPM
 * store if it can, provisions on first run, and otherwise runs VerifyState. VerifyState checks, in
 * order, the state HMAC, the birth record's reset count, OS time against the last checkpoint, and
 * TPM clock growth. Every -57 and -59 raises OnSecurityEvent; -3 does not.
 */
using LMS_framework;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LMS_framework
{
    public static class TrustedClockVerifier
    {
        /// <summary>
        /// Static handlers are invoked synchronously on the verifying thread and stay referenced
        /// until they are removed.
        /// </summary>
        public static event System.Action OnSecurityEvent;

        public static void RaiseSecurityEvent() => OnSecurityEvent?.Invoke();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Opens its own TPM store for this single call and disposes it in the finally, whatever
        /// path returns.
        /// </summary>
        public static int Verify()
        {
            string path = TrustedClockProvisioner.GetStatePath();
            string machine = MachineIdentity.GetBiosUuid();

            // Stays null when the TPM cannot be opened, and every later step then runs without TPM
            // data.
            ITrustedClockStore store = null;
            try
            {
                store = new TrustedClockStore();
            }
            catch (Exception ex)
            {
                Logger.Warn("action=clock_tpm_unavailable machine={machine} reason={reason}",
                    machine, ex.Message);
            }

            try
            {
                if (!File.Exists(path))
                {
                    Logger.Warn("action=clock_state_missing machine={machine} path={path}",
                        machine, path);
                    // A birth record only counts when its HMAC verifies under this machine's
                    // current identity. A record from other hardware, or after an identity change,
                    // still allows provisioning.
                    if (IsBirthRecordPresent(store))
                    {
                        // State deleted but birth record exists under this hardware —
                        // this is tampering, not first install.
                        Logger.Warn("action=clock_integrity_fail machine={machine} reason=state_deleted_birth_present",
                            machine);
                        OnSecurityEvent?.Invoke();
                        return -57;
                    }
                    Logger.Info("action=clock_provision machine={machine} reason=first_run", machine);
                    return Provision(store, machine);
                }

                return VerifyState(store, path, machine);
            }
            finally
            {
                // Disposed only here, after VerifyState and any provisioning have finished using
                // it.
                store?.Dispose();
            }
        }

        /// <summary>
        /// If ek is null, the first attempt already uses the EK-less key, because null and empty
        /// concatenate identically. The second attempt therefore only runs when an EK was read. Any
        /// exception counts as absent.
        /// </summary>
        private static bool IsBirthRecordPresent(ITrustedClockStore store)
        {
            try
            {
                var p = new TrustedClockProvisioner();
                var guid = p.ReadMachineGuid();
                var cpu  = p.ReadCpuId();
                var bios = p.ReadBiosUuid();
                var ek   = store?.ReadEkFingerprint();

                // Try with EK first, then without EK (machine may have lost TPM access)
                if (TrustedClockBirthRecordStore.Load(
                        TrustedClockProvisioner.DeriveKey(guid, ek, cpu, bios)) != null)
                    return true;

                if (ek != null &&
                    TrustedClockBirthRecordStore.Load(
                        TrustedClockProvisioner.DeriveKey(guid, null, cpu, bios)) != null)
                    return true;

                return false;
            }
            catch { return false; }
        }

        private static int Provision(ITrustedClockStore store, string machine)
        {
            try
            {
                new TrustedClockProvisioner().Provision(store);
                Logger.Info("action=clock_provision_success machine={machine}", machine);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error("action=clock_provision_fail machine={machine} reason={reason}",
                    machine, ex.Message);
                return -1;
            }
        }

        private static int VerifyState(ITrustedClockStore store, string statePath, string machine)
        {
            // An empty or missing state file after the existence check is treated as lost, not
            // tampered, and triggers provisioning again.
            string raw = AtomicFile.Load(statePath);
            if (string.IsNullOrEmpty(raw))
            {
                Logger.Warn("action=clock_state_empty machine={machine} path={path}",
                    machine, statePath);
                return Provision(store, machine);
            }

            JObject container;
            try { container = JObject.Parse(raw); }
            catch (Exception ex)
            {
                Logger.Warn("action=clock_integrity_fail machine={machine} reason=state_corrupt detail={detail}",
                    machine, ex.Message);
                OnSecurityEvent?.Invoke();
                // Unreadable JSON counts as tampering here, unlike an empty file, which triggers
                // provisioning again.
                return -57;
            }

            var data = container["Data"] as JObject;
            var hmacStored = container["Hmac"]?.Value<string>();

            if (data == null || hmacStored == null)
            {
                Logger.Warn("action=clock_integrity_fail machine={machine} reason=state_missing_fields", machine);
                OnSecurityEvent?.Invoke();
                return -57;
            }

            TrustedClockRecord record;
            try { record = data.ToObject<TrustedClockRecord>(); }
            catch (Exception ex)
            {
                Logger.Warn("action=clock_integrity_fail machine={machine} reason=state_deserialize_fail detail={detail}",
                    machine, ex.Message);
                OnSecurityEvent?.Invoke();
                return -57;
            }

            var provisioner = new TrustedClockProvisioner();
            // When the store is null or its EK read returns null, the EK saved in the record is
            // used instead. The key can then still be rebuilt without TPM access, as long as the
            // other identity values are unchanged.
            var key = TrustedClockProvisioner.DeriveKey(
                provisioner.ReadMachineGuid(),
                store?.ReadEkFingerprint() ?? record.EkFingerprint,
                provisioner.ReadCpuId(),
                provisioner.ReadBiosUuid());

            var computedHmac = TrustedClockProvisioner.ComputeHmac(
                key, JsonConvert.SerializeObject(record));

            if (computedHmac != hmacStored)
            {
                // Without TPM access the mismatch is not treated as tampering:
                // re-provision rather than locking the customer out.
                if (store == null)
                {
                    Logger.Warn("action=clock_integrity_fail machine={machine} reason=hmac_mismatch_no_tpm_reprovisioning",
                        machine);
                    // Provision receives a null store here, so the new state record has no EK and
                    // the new checkpoint has no lineage.
                    return Provision(store, machine);
                }

                // TPM available but state HMAC mismatches — genuine tampering.
                Logger.Warn("action=clock_integrity_fail machine={machine} reason=hmac_mismatch",
                    machine);
                OnSecurityEvent?.Invoke();
                return -57;
            }

            // --- Layer 2+3: TPM lineage and growing monotonic clock ---
            TpmLineage lineage = null;
            // Lineage stays null without a store or when the read throws. A null lineage skips
            // both the reset-count comparison and the TPM clock growth check below.
            if (store != null)
            {
                try   { lineage = store.GetLineage(); }
                catch (Exception ex)
                {
                    Logger.Warn("action=clock_tpm_lineage_fail machine={machine} reason={reason}",
                        machine, ex.Message);
                    // TPM read failure is not tampering.
                }
            }

            // --- Layer 4: Birth record — detect formatted TPM / reinstall ---
            var birthRecord = TrustedClockBirthRecordStore.Load(key);
            if (birthRecord == null)
            {
                // No birth record = previous install was scrubbed (reinstall).
                Logger.Warn("action=clock_birth_missing machine={machine} reason=reinstall_assumed",
                    machine);
                // Only writes when no file exists. A record that failed its HMAC check stays in
                // place, and verification continues.
                TrustedClockBirthRecordStore.CreateIfNotExists(key, new TrustedClockBirthRecord
                {
                    ProvisionedAt = DateTime.UtcNow,
                    InitialResetCount = lineage?.ResetCount,
                    MachineGuid = record.MachineGuid
                });
            }
            else if (lineage != null && birthRecord.InitialResetCount.HasValue)
            {
                // Reset count LOWER than birth = formatted/replaced TPM → integrity failure
                if (lineage.ResetCount < birthRecord.InitialResetCount.Value)
                {
                    Logger.Warn("action=clock_integrity_fail machine={machine} reason=tpm_reset_count_rollback stored={stored} current={current}",
                        machine, birthRecord.InitialResetCount.Value, lineage.ResetCount);
                    OnSecurityEvent?.Invoke();
                    return -57;
                }

                // Reset count HIGHER than birth = TPM was reset since; record the new count
                if (lineage.ResetCount > birthRecord.InitialResetCount.Value)
                {
                    Logger.Info("action=clock_reset_count_advanced machine={machine} stored={stored} current={current}",
                        machine, birthRecord.InitialResetCount.Value, lineage.ResetCount);
                    // Moves the baseline up so later runs compare against the newer count.
                    // Example: stored 5 and current 7 writes 7, and a later reading of 6 then
                    // fails as a rollback.
                    TrustedClockBirthRecordStore.UpdateResetCount(
                        key, birthRecord, lineage.ResetCount);
                }
            }

            var checkpoint = new TrustedClockCheckpoint(store);
            var snapshot = checkpoint.Load();
            var now = DateTime.UtcNow;

            if (snapshot != null)
            {
                // Layer 1: OS time rollback
                // 2-hour grace absorbs NTP jumps and partial system clock sync.
                if (now < snapshot.LastSeenOsUtc.AddHours(-2))
                {
                    Logger.Warn("action=clock_skew machine={machine} reason=os_time_behind_checkpoint now={now} last={last}",
                        machine, now.ToString("o"), snapshot.LastSeenOsUtc.ToString("o"));
                    OnSecurityEvent?.Invoke();
                    return -59;
                }

                // Layer 3: Lineage growth
                // TPM clock increments ~1/ms when powered. If OS says less time
                // elapsed than TPM says, the OS time has been compressed → attack.
                if (lineage != null && snapshot.Lineage != null)
                {
                    // If it's the SAME reset count, Clock MUST have grown.
                    if (lineage.ResetCount == snapshot.Lineage.ResetCount)
                    {
                        // This block only runs when the reset count matches the snapshot's. After
                        // a TPM reset the growth check is skipped, and the save below makes the
                        // new lineage the next baseline.
                        if (lineage.Clock < snapshot.Lineage.Clock)
                        {
                            // TPM clock went backwards — tampering
                            Logger.Warn("action=clock_integrity_fail machine={machine} reason=tpm_clock_underflow current={current} snapshot={snapshot}",
                                machine, lineage.Clock, snapshot.Lineage.Clock);
                            OnSecurityEvent?.Invoke();
                            return -57;
                        }

                        var tpmElapsedMs   = (long)(lineage.Clock - snapshot.Lineage.Clock);
                        var osElapsedMs    = (now - snapshot.LastSeenOsUtc).TotalMilliseconds;
                        // Grace is 10% of TPM elapsed time, with a five-minute floor. Example: TPM
                        // elapsed 10 h (36,000,000 ms) gives 3,600,000 ms grace, so OS elapsed
                        // under 9 h returns -3. TPM elapsed 1 min gives 300,000 ms grace and a
                        // threshold of -240,000 ms.
                        var graceMs        = Math.Max(tpmElapsedMs * 0.10, 5 * 60 * 1000);

                        if (osElapsedMs < tpmElapsedMs - graceMs)
                        {
                            // Reachable when the OS clock went back by less than two hours, which
                            // passed the earlier check. Example: TPM elapsed 1 min and OS elapsed
                            // -30 min (-1,800,000 ms) falls below -240,000 and returns -59.
                            if (osElapsedMs < 0)
                            {
                                Logger.Warn("action=clock_skew machine={machine} reason=os_time_went_backward os_elapsed_ms={os} tpm_elapsed_ms={tpm}",
                                    machine, (long)osElapsedMs, tpmElapsedMs);
                                OnSecurityEvent?.Invoke();
                                return -59;
                            }

                            // Returns before the checkpoint is saved, so the next run compares
                            // against the same snapshot.
                            Logger.Warn("action=clock_skew machine={machine} reason=os_behind_tpm os_elapsed_ms={os} tpm_elapsed_ms={tpm} grace_ms={grace}",
                                machine, (long)osElapsedMs, tpmElapsedMs, (long)graceMs);
                            return -3; // Grace violation: logout, don't log as security event
                        }
                    }
                }
            }
            else
            {
                // Without a checkpoint both time checks are skipped, and the save below creates
                // one at version 1.
                Logger.Info("action=clock_checkpoint_missing machine={machine} reason=first_verify_or_reset",
                    machine);
            }

            // Extend the checkpoint with the current sample.
            checkpoint.SaveSnapshot(now);

            Logger.Debug("action=clock_verify_success machine={machine}", machine);
            return 0;
        }
    }
}
