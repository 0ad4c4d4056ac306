// TPM device stand-in for Microsoft.TSS (Tpm2Lib), not served here: only what LMS_framework's
// TrustedClockStore calls. It behaves like a plain machine TPM: the clock counts milliseconds since
// the machine started, the reset count is the machine's boot time (it grows only with a new start),
// and the endorsement key is derived from /etc/machine-id, the same on every call on one machine.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tpm2Lib
{
    public enum Behavior { Strict }

    public enum TpmRc : uint { Retry = 0x922 }

    public enum TpmAlgId : ushort { Sha256 = 0x000B, Aes = 0x0006, Cfb = 0x0043 }

    [Flags]
    public enum ObjectAttr : uint
    {
        FixedTPM = 0x2, FixedParent = 0x10, SensitiveDataOrigin = 0x20, UserWithAuth = 0x40,
        Restricted = 0x10000, Decrypt = 0x20000
    }

    public class TpmException : Exception
    {
        public TpmException(TpmRc rawResponse, string message) : base(message) { RawResponse = rawResponse; }

        public TpmRc RawResponse { get; }
    }

    public abstract class Tpm2Device
    {
        public abstract void Connect();

        public abstract void Close();
    }

    public class TbsDevice : Tpm2Device
    {
        public TbsDevice(bool hasRM) { }

        public override void Connect() { }

        public override void Close() { }
    }

    public class ClockInfo
    {
        public ulong clock;
        public uint resetCount;
        public uint restartCount;
        public byte safe;
    }

    public class TimeInfo
    {
        public ulong time;
        public ClockInfo clockInfo;
    }

    public class TpmHandle
    {
        public static readonly TpmHandle RhEndorsement = new TpmHandle(0x4000000B);

        public TpmHandle(uint handle) { Handle = handle; }

        public uint Handle { get; }
    }

    public class SymDefObject
    {
        public SymDefObject(TpmAlgId algorithm, ushort keyBits, TpmAlgId mode)
        {
            Algorithm = algorithm; KeyBits = keyBits; Mode = mode;
        }

        public TpmAlgId Algorithm { get; }
        public ushort KeyBits { get; }
        public TpmAlgId Mode { get; }
    }

    public class NullAsymScheme { }

    public class RsaParms
    {
        public RsaParms(SymDefObject symmetric, NullAsymScheme scheme, ushort keyBits, uint exponent)
        {
            Symmetric = symmetric; KeyBits = keyBits; Exponent = exponent;
        }

        public SymDefObject Symmetric { get; }
        public ushort KeyBits { get; }
        public uint Exponent { get; }
    }

    public class Tpm2bPublicKeyRsa
    {
        public Tpm2bPublicKeyRsa(byte[] buffer) { buffer_ = buffer ?? new byte[0]; }

        public byte[] buffer_;
    }

    public class SensitiveCreate
    {
        public SensitiveCreate(byte[] userAuth, byte[] data) { }
    }

    public class PcrSelection { }

    public class CreationData { }

    public class TkCreation { }

    public class TpmPublic
    {
        public TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[] authPolicy, RsaParms parameters, Tpm2bPublicKeyRsa unique)
        {
            NameAlg = nameAlg; ObjectAttributes = objectAttributes; Parameters = parameters; Unique = unique;
        }

        public TpmAlgId NameAlg { get; }
        public ObjectAttr ObjectAttributes { get; }
        public RsaParms Parameters { get; }
        public Tpm2bPublicKeyRsa Unique { get; }

        public byte[] GetTpmRepresentation()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write((ushort)NameAlg);
                w.Write((uint)ObjectAttributes);
                w.Write(Parameters.KeyBits);
                w.Write(Parameters.Exponent);
                w.Write(Unique.buffer_.Length);
                w.Write(Unique.buffer_);
                return ms.ToArray();
            }
        }
    }

    public class Tpm2 : IDisposable
    {
        public Tpm2(Tpm2Device device, Behavior behavior) { }

        public TimeInfo ReadClock()
        {
            double uptimeSeconds = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0],
                System.Globalization.CultureInfo.InvariantCulture);
            uint bootTime = File.ReadAllLines("/proc/stat").Where(l => l.StartsWith("btime "))
                .Select(l => uint.Parse(l.Substring(6).Trim())).First();
            ulong clock = (ulong)(uptimeSeconds * 1000);
            return new TimeInfo
            {
                time = clock,
                clockInfo = new ClockInfo { clock = clock, resetCount = bootTime, restartCount = 0, safe = 1 }
            };
        }

        public TpmHandle CreatePrimary(TpmHandle primaryHandle, SensitiveCreate inSensitive, TpmPublic inPublic,
            byte[] outsideInfo, PcrSelection[] creationPCR, out TpmPublic outPublic, out CreationData creationData,
            out byte[] creationHash, out TkCreation creationTicket)
        {
            // The endorsement seed of this machine: its machine id, so the key is the same on every call.
            byte[] seed = Encoding.UTF8.GetBytes(File.ReadAllText("/etc/machine-id").Trim());
            byte[] template = seed.Concat(inPublic.GetTpmRepresentation()).ToArray();
            byte[] modulus;
            using (var sha = SHA256.Create())
            {
                modulus = Enumerable.Range(0, inPublic.Parameters.KeyBits / 256)
                    .SelectMany(i => sha.ComputeHash(template.Concat(BitConverter.GetBytes(i)).ToArray()))
                    .ToArray();
            }
            outPublic = new TpmPublic(inPublic.NameAlg, inPublic.ObjectAttributes, null, inPublic.Parameters, new Tpm2bPublicKeyRsa(modulus));
            creationData = new CreationData();
            creationHash = new byte[0];
            creationTicket = new TkCreation();
            return new TpmHandle(0x80000000);
        }

        public void FlushContext(TpmHandle handle) { }

        public void Dispose() { }
    }
}
