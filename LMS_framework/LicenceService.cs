using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using static LMS_framework.AuthService;

namespace LMS_framework
{
    /// <summary>
    /// Provides methods for building and processing licence-related lists.
    /// Includes status filtering, process-liveness checks, and
    /// expiry-date calculation for all derived status strings.
    /// </summary>
    public class LicenceService
    {
        private readonly string perpetual = "-1";

        public LicenceService()
        {
        }



        /// <summary>
        /// Returns "" when features is null or either seat count is missing. An unparseable endDate
        /// throws InvalidOperationException from the expiry calculation.
        /// </summary>
        public string ProcessLine(JObject features, string licenceNumber)
        {
            if (features == null) return string.Empty;

            string maxSeats           = features["maxSeats"]?.ToString();
            string availableSeats     = features["availableSeats"]?.ToString();
            string groupName          = features["groupName"]?.ToString();
            string endDateStr         = features["endDate"]?.ToString();
            int licenseNumber         = features["licenseNumber"]?.Value<int>() ?? 0;
            int licenseTypeNumber     = features["licenseTypeNumber"]?.Value<int>() ?? 0;

            if (string.IsNullOrEmpty(maxSeats) || string.IsNullOrEmpty(availableSeats))
                return string.Empty;

            // Field 7 — Unix expiry seconds
            long expirySeconds = CalculateExpiryUnixSeconds(endDateStr);

            // Each line is seven semicolon-terminated fields, e.g.
            // "12;3;10;4;grp;abc;1767225600;". Concatenated lines form the list.
            return $"{licenseNumber};{licenseTypeNumber};{maxSeats};{availableSeats};" +
                   $"{groupName};{licenceNumber};{expirySeconds};";
        }

        public string BuildCheckedOutLicensesList(List<CheckedOutLicenseV3> checkedOutLicenses, string currentSessionId = null)
        {
            var sb = new StringBuilder();
            foreach (CheckedOutLicenseV3 lic in checkedOutLicenses)
            {
                // With a session ID given, only that session's licences are listed; with null, all
                // of them are.
                if (currentSessionId != null && lic.SessionId != currentSessionId)
                    continue;

                if (lic.LicenseNumber == null) continue;
                long expiry = CalculateExpiryUnixSeconds(lic.EndDate);
                string entry = $"{lic.LicenseNumber.Value};{lic.LicenseTypeNumber ?? 0};{lic.GroupName};{lic.LicenceNumber};{expiry};";
                sb.Append(entry);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Build a semicolon-terminated list of eligible licences from the data token.
        /// Returns a tuple: (resultCode, licenceList).
        ///   resultCode == 0   - at least one eligible licence found, or nothing to reject
        ///   resultCode == -90 - none eligible and at least one licence expired
        ///   resultCode == -92 - none eligible, none expired, at least one already checked out
        ///   resultCode == -91 - none eligible, only seats unavailable
        /// </summary>
        public (int resultCode, string list) BuildAvailableLicensesList(Dictionary<string, JToken> data)
        {
            var sb = new StringBuilder();
            if (data == null || data.Count == 0)
                return (0, "");

            bool sawExpired       = false;
            bool sawNoSeats       = false;
            bool sawCheckedOut    = false;
            bool foundEligible    = false;

            foreach (var kv in data)
            {
                string key   = kv.Key;
                JToken token = kv.Value;
                if (token == null || token.Type != JTokenType.Object) continue;

                var obj    = (JObject)token;
                string status = obj["status"]?.ToString();

                // A rejected status skips to the next licence; any other status, including a
                // missing one, falls through and is treated as eligible.
                switch (status)
                {
                    case "expired":   sawExpired    = true; continue;
                    case "noSeats":   sawNoSeats    = true; continue;
                    case "checkedOut": sawCheckedOut = true; continue;
                }

                var features = obj["features"] as JObject;
                if (features != null)
                {
                    string entry = ProcessLine(features, key);
                    if (!string.IsNullOrEmpty(entry))
                    {
                        sb.Append(entry);
                        foundEligible = true;
                    }
                }
            }

            if (foundEligible)
                return (0, sb.ToString());

            // Reasons are ranked in this order, so expired wins over checkedOut and checkedOut
            // over noSeats when several are seen.
            if (sawExpired)    return (-90, "");
            if (sawCheckedOut) return (-92, "");
            if (sawNoSeats)    return (-91, "");

            return (0, "");
        }
       

        public (int resultCode, string list) BuildAllLicensesList(Dictionary<string, JToken> data)
        {
            var sb = new StringBuilder();
            if (data == null || data.Count == 0)
                return (0, "");

            foreach (var kv in data)
            {
                string key   = kv.Key;
                JToken token = kv.Value;
                if (token == null || token.Type != JTokenType.Object) continue;

                var obj    = (JObject)token;
                string status = obj["status"]?.ToString();

                bool isNoSeats    = status == "noSeats";
                bool isCheckedOut = status == "checkedOut";
                bool isEligible   = status == "eligible";

                var features = obj["features"] as JObject;
                if (features == null) continue;

                string role = features["role"]?.ToString();
                // Contains is case-sensitive and matches any role text that includes
                // "maintenance".
                bool isMaintenance = role != null && role.Contains("maintenance");

                // Emitted when the status is checkedOut, eligible or noSeats,
                // or when the role is a maintenance role (any status).
                if (!isCheckedOut && !isEligible && !isNoSeats && !isMaintenance) continue;

                string entry;
                // A licence with an unparseable end date is dropped from the list rather than
                // failing the whole build.
                try { entry = ProcessLine(features, key); } catch (InvalidOperationException) { continue; }
                if (!string.IsNullOrEmpty(entry))
                    sb.Append(entry);
            }

            if (sb.Length > 0) return (0, sb.ToString());

            // Zero licences resolvable: emit an empty list rather than failing.
            return (0, "");
        }
        
        /// <summary>
        /// Finds the first checked-out licence that matches both session ID and UUID
        /// (and machine ID when both sides have one).
        /// </summary>
        public (bool found, CheckedOutLicenseV3 licence) FirstMatchCheckedOutFromUuid(List<CheckedOutLicenseV3> checkedOut, string sessionId, string uuid, string machineId = null)
        {
            if (checkedOut == null)
                return (false, null);

            foreach (var license in checkedOut)
            {
                // A null sessionId matches any session. A machine ID is compared only when both
                // sides are non-empty.
                if ((sessionId == null || license.SessionId == sessionId) &&
                    license.LicenceNumber == uuid &&
                    (string.IsNullOrEmpty(machineId) || string.IsNullOrEmpty(license.MachineId) || license.MachineId == machineId))
                {
                    return (true, license);
                }
            }

            return (false, null);
        }




        /// <summary>
        /// Finds all checked-out licences with the given feature code
        /// (and machine ID when both sides have one).
        /// </summary>
        /// <param name="checkedOut">List of checked out license objects</param>
        /// <param name="featureCode">Feature code (licence number) to match</param>
        /// <param name="machineId">Machine ID to match (optional)</param>
        /// <returns>List of matching license objects</returns>
        public List<CheckedOutLicenseV3> AllMatchCheckedOut(List<CheckedOutLicenseV3> checkedOut, int featureCode, string machineId = null)
        {
            var matches = new List<CheckedOutLicenseV3>();

            if (checkedOut != null && checkedOut.Any())
            {
                foreach (var license in checkedOut)
                {
                    if (license.LicenseNumber == featureCode && (string.IsNullOrEmpty(machineId) || string.IsNullOrEmpty(license.MachineId) || license.MachineId == machineId))
                    {
                        matches.Add(license);
                    }
                }
            }

            return matches;
        }  

        /// <summary>
        /// Checks the process state of the first checked-out licence with the specified feature code.
        /// </summary>
        /// <param name="checkedOut">List of checked out license objects</param>
        /// <param name="featureCode">Feature code to check</param>
        /// <returns>0 if no licence matches, -92 if an owning process is alive,
        /// -93 if no owning process is alive, -94 if no process info is cached</returns>
        public int IsOrphaned(List<CheckedOutLicenseV3> checkedOut, int featureCode)
        {
            if (checkedOut == null || checkedOut.Count == 0)
                return 0;

            foreach (var license in checkedOut)
            {
                // The cache is read for every licence before the feature code is checked, so
                // earlier non-matching licences still cost a locked file read each.
                var (sessionId, pids, processNames, _) = HttpCacheHelper.GetSessionInfo(license.LicenceNumber);

                // Only the first licence with this feature code decides the result; later ones are
                // not examined.
                if (license.LicenseNumber == featureCode)
                {
                    if (pids == null || pids.Count == 0)
                        return -94;

                    if (processNames == null || processNames.Count == 0)
                        return -94;

                    // PIDs and names are paired by index; surplus entries in the longer list are
                    // ignored.
                    int n = Math.Min(pids.Count, processNames.Count);
                    bool anyAlive = false;
                    for (int i = 0; i < n; i++)
                    {
                        if (IsProcessAlive(pids[i], processNames[i]))
                        {
                            anyAlive = true;
                            break;
                        }
                    }

                    // The result is -92 as soon as any one paired process is alive, so a session
                    // counts as orphaned only when all of its processes have gone.
                    return anyAlive ? -92 : -93;
                }
            }

            return 0;
        }

        public static (int pid, string processName) GetProcessInfo()
        {
            int pid = Process.GetCurrentProcess().Id;
            try
            {
                using var proc = Process.GetProcessById(pid);
                string name = proc.ProcessName;
                return (pid, name);
            }
            catch
            {
                return (pid, "");
            }
        }

        /// <summary>Returns the number of running OS processes with the given exe name (no extension). Returns -1 on error.</summary>
        public static int CountProcessInstances(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return -1;
            try { return Process.GetProcessesByName(processName).Length; }
            catch { return -1; }
        }

        // PID is only considered alive if the process exists AND its name matches (guards against PID reuse)
        private static bool IsProcessAlive(int pid, string processName)
        {
            try
            {
                var proc = Process.GetProcessById(pid);
                // The case-insensitive name match means a reused PID running a different
                // executable reads as dead.
                return !proc.HasExited
                    && string.Equals(proc.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }



        public List<Guid> GetAllOrphaned()
        {
            var orphans = new List<Guid>();

            foreach (var (uuid, sessionId, pids, processNames, _) in HttpCacheHelper.IterateSessionInfos())
            {
                // Sessions with no process info count as orphans here, whereas IsOrphaned reports
                // -94 for that case.
                if (pids == null || pids.Count == 0) { orphans.Add(uuid); continue; }
                if (processNames == null || processNames.Count == 0) { orphans.Add(uuid); continue; }

                int n = Math.Min(pids.Count, processNames.Count);
                bool anyAlive = false;
                for (int i = 0; i < n; i++)
                {
                    if (IsProcessAlive(pids[i], processNames[i]))
                    {
                        anyAlive = true;
                        break;
                    }
                }

                if (!anyAlive)
                    orphans.Add(uuid);
            }

            return orphans;
        }

        public long CalculateExpiryUnixSeconds(CheckedOutLicenseV3 licence)
        {
            // The sentinel "-1" marks a perpetual licence and maps to -99 instead of a timestamp.
            if (licence.EndDate == perpetual)
                return -99L;

            // TryParse goes by the current culture, and a string without an offset is taken as
            // local time before conversion to Unix seconds.
            if (DateTimeOffset.TryParse(licence.EndDate, out var dto))
                return dto.ToUnixTimeSeconds();

            throw new InvalidOperationException("Invalid ISO-8601 offset date-time format.");
        }

        internal long CalculateExpiryUnixSeconds(string endDate)
        {
            if (endDate == perpetual)
                return -99L;

            if (DateTimeOffset.TryParse(endDate, out var dto))
                return dto.ToUnixTimeSeconds();

            throw new InvalidOperationException("Invalid ISO-8601 offset date-time format.");
        }
    }
}
