/*
 * Creates the first hardware-bound trust state on a machine. Provision reads machine identity
 * values and hashes them with a fixed secret into one key. It uses that key to HMAC both the
 * per-user state file and the machine-wide birth record, and it seeds the checkpoint at version 1.
 * DeriveKey and ComputeHmac are static so verification code can rebuild the same key and compare
 * digests.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LMS_framework
{
    public class TrustedClockProvisioner
    {
        /// <summary>
        /// Appended last to the key material, so every derived key depends on it. Changing it
        /// invalidates every existing state file and birth record.
        /// </summary>
        private const string PasswordHashHex = "REPLACE_WITH_KEY_DERIVATION_SECRET";

        public static string GetStateDir() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SYRAVEX", "TrustedClock", "v3");

        public static string GetStatePath() => Path.Combine(GetStateDir(), "tpm_state.json");

        public void Provision(ITrustedClockStore store)
        {
            var dir = GetStateDir();
            Directory.CreateDirectory(dir);

            string guid = ReadMachineGuid();
            string ek = store?.ReadEkFingerprint();
            string cpu = ReadCpuId();
            string bios = ReadBiosUuid();

            // The same key signs the state container here and the birth record below, so both must
            // verify under one hardware identity.
            var key = DeriveKey(guid, ek, cpu, bios);
            var record = new TrustedClockRecord
            {
                LastSeenOsUtc = DateTime.UtcNow,
                MachineGuid = guid,
                EkFingerprint = ek,
                CpuId = cpu,
                BiosUuid = bios
            };

            var json = JsonConvert.SerializeObject(record);
            // The HMAC covers the record serialized on its own, and the container then serializes
            // that record again as Data. Verifiers recompute the HMAC over a re-serialization of
            // what they read back, so the record's JSON shape must round-trip unchanged.
            var hmac = ComputeHmac(key, json);
            
            var container = new
            {
                Data = record,
                Hmac = hmac
            };
            AtomicFile.Write(GetStatePath(), JsonConvert.SerializeObject(container));

            var lineage = store?.GetLineage();
            var checkpoint = new TrustedClockCheckpoint(store);
            checkpoint.Save(1, new TrustedClockSnapshot
            {
                LastSeenOsUtc = DateTime.UtcNow,
                Lineage = lineage
            });

            var birthRecord = new TrustedClockBirthRecord
            {
                ProvisionedAt = DateTime.UtcNow,
                InitialResetCount = lineage?.ResetCount,
                MachineGuid = guid
            };
            // The birth record is only written when absent, so re-provisioning keeps the original
            // record and its initial reset count.
            TrustedClockBirthRecordStore.CreateIfNotExists(key, birthRecord);
        }

        public static byte[] DeriveKey(string machineGuid, string ek, string cpu, string bios)
        {
            // Fields are joined with a \x01 separator. A null argument concatenates as empty, so
            // DeriveKey(g, null, c, b) produces the same key as DeriveKey(g, "", c, b).
            var material =
                machineGuid + "\x01" +
                ek + "\x01" +
                cpu + "\x01" +
                bios + "\x01" +
                PasswordHashHex;
            using var sha = SHA256.Create();
            return sha.ComputeHash(Encoding.UTF8.GetBytes(material));
        }

        public static string ComputeHmac(byte[] key, string data)
        {
            using var hmac = new HMACSHA256(key);
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public string ReadMachineGuid()
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptography?.GetValue("MachineGuid") as string;
        }

        public string ReadCpuId()
        {
            try
            {
                var query = new ManagementObjectSearcher("select ProcessorId from Win32_Processor");
                foreach (ManagementObject mo in query.Get())
                {
                    // Returns after the first processor, so only one processor id ever enters the
                    // key. A failed query or no result gives an empty string.
                    return mo["ProcessorId"]?.ToString() ?? "";
                }
            }
            catch { }
            return "";
        }

        public string ReadBiosUuid()
        {
            try
            {
                var query = new ManagementObjectSearcher("select UUID from Win32_ComputerSystemProduct");
                foreach (ManagementObject mo in query.Get())
                {
                    return mo["UUID"]?.ToString() ?? "";
                }
            }
            catch { }
            return "";
        }
    }
}
