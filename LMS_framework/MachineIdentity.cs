namespace LMS_framework
{
    /// <summary>
    /// Provides stable, cached machine identity values.
    ///
    /// Values are read once per process and cached for the process lifetime.
    /// </summary>
    internal static class MachineIdentity
    {
        private static readonly object _lock = new object();
        private static string _biosUuid;
        private static string _machineGuid;

        /// <summary>Machine BIOS UUID, or "" if unavailable.</summary>
        public static string GetBiosUuid()
        {
            EnsureLoaded();
            return _biosUuid;
        }

        /// <summary>Windows MachineGuid, or "" if unavailable.</summary>
        public static string GetMachineGuid()
        {
            EnsureLoaded();
            return _machineGuid;
        }

        private static void EnsureLoaded()
        {
            // Checked outside the lock so later calls skip locking; _biosUuid is set last, so a
            // non-null value means _machineGuid is already assigned.
            if (_biosUuid != null) return; // fast path once populated
            lock (_lock)
            {
                if (_biosUuid != null) return;
                var clock = new TrustedClockProvisioner();
                _machineGuid = clock.ReadMachineGuid() ?? "";
                // A null read becomes "", which keeps the fast-path check true and stops the
                // values from being read again.
                _biosUuid    = clock.ReadBiosUuid()    ?? "";
            }
        }
    }
}
