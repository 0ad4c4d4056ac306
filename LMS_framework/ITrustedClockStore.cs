using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Management;
using System.Security.Cryptography;
using Tpm2Lib;

namespace LMS_framework
{
    /// <summary>
    /// Implementations hold the TPM connection, so callers must dispose them once the checks are
    /// done.
    /// </summary>
    public interface ITrustedClockStore : IDisposable
    {
        TpmLineage GetLineage();

        /// <summary>
        /// Returns a SHA256 fingerprint of the TPM Endorsement Key for hardware
        /// binding. Returns Base64-encoded bytes.
        /// </summary>
        string ReadEkFingerprint();
    }
}
