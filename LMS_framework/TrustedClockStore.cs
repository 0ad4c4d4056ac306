/*
 * Wraps a TPM reached through the Windows TPM Base Services device and exposes two reads: the TPM
 * clock lineage and a fingerprint of a key derived from the endorsement hierarchy. Every TPM call
 * runs under one lock, and clock reads go through a retry helper. The constructor connects
 * immediately, so creating an instance throws when no TPM is reachable.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Tpm2Lib;

namespace LMS_framework
{
    public sealed class TrustedClockStore : ITrustedClockStore, IDisposable
    {
        private readonly Tpm2Device _device;
        private readonly Tpm2 _tpm;
        private readonly object _sync = new object();

        public TrustedClockStore()
        {
            _device = new TbsDevice(true);
            _device.Connect();
            _tpm = new Tpm2(_device, Behavior.Strict);
        }

        private static bool IsRetry(TpmException ex) =>
            ex.RawResponse == TpmRc.Retry;

        /// <summary>
        /// Retries only Retry response codes, sleeping 5 ms between tries. The counter is checked
        /// before it is decremented, so func runs at most four times before the exception
        /// propagates: 3, 2 and 1 pass the check and 0 does not. Re-entering _sync from GetLineage
        /// works because Monitor locks are reentrant.
        /// </summary>
        private T Exec<T>(Func<T> func)
        {
            lock (_sync)
            {
                var attempts = 3;
                while (true)
                {
                    try { return func(); }
                    catch (TpmException ex) when (IsRetry(ex) && attempts-- > 0)
                    { System.Threading.Thread.Sleep(5); }
                }
            }
        }

        public TpmLineage GetLineage()
        {
            lock (_sync)
            {
                var info = Exec(() => _tpm.ReadClock().clockInfo);
                return new TpmLineage
                {
                    Clock = info.clock,
                    ResetCount = info.resetCount,
                    RestartCount = info.restartCount,
                    Safe = info.safe != 0
                };
            }
        }

        public string ReadEkFingerprint()
        {
            // Any failure, including one from CreatePrimary, yields null instead of throwing. This
            // call does not use the retry helper.
            try
            {
                lock (_sync)
                {
                    // A fixed RSA-2048 storage template. CreatePrimary derives the key
                    // deterministically from the endorsement seed and the template, so the same
                    // TPM yields the same public area and fingerprint on each call.
                    var ekTemplate = new TpmPublic(
                        TpmAlgId.Sha256,
                        ObjectAttr.Restricted
                            | ObjectAttr.Decrypt
                            | ObjectAttr.FixedTPM
                            | ObjectAttr.FixedParent
                            | ObjectAttr.SensitiveDataOrigin
                            | ObjectAttr.UserWithAuth,
                        null,
                        new RsaParms(
                            new SymDefObject(TpmAlgId.Aes, 128, TpmAlgId.Cfb),
                            new NullAsymScheme(),
                            2048,
                            0),
                        new Tpm2bPublicKeyRsa(new byte[0]));

                    TpmHandle ekHandle;
                    TpmPublic ekPublic;
                    CreationData creationData;
                    byte[] creationHash;
                    TkCreation creationTk;

                    ekHandle = _tpm.CreatePrimary(
                        TpmHandle.RhEndorsement,
                        new SensitiveCreate(new byte[0], null),
                        ekTemplate,
                        null,
                        new PcrSelection[0],
                        out ekPublic,
                        out creationData,
                        out creationHash,
                        out creationTk);

                    try
                    {
                        var serialized = ekPublic.GetTpmRepresentation();
                        using var sha = SHA256.Create();
                        return Convert.ToBase64String(sha.ComputeHash(serialized));
                    }
                    finally
                    {
                        // The primary key is transient, so it is flushed even when hashing fails.
                        // Flush errors are ignored.
                        try { _tpm.FlushContext(ekHandle); } catch { }
                    }
                }
            }
            catch { return null; }
        }

        public void Dispose()
        {
            try { _tpm?.Dispose(); } catch { }
            try { _device?.Close(); } catch { }
        }
    }
}
