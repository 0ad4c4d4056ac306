using System;
using DownloadLib;

namespace LMS_framework
{
    /// <summary>
    /// Answers the shared-secret handshake and gates every public token and licence call until
    /// initialisation has marked the handshake successful.
    /// </summary>
    public class HandshakeManager
    {
        private volatile bool _handshakeSuccessful;

        public (int, string) PerformHandshake(string pass)
        {
            if (string.IsNullOrEmpty(pass))
                return ((int)AuthService.Result.HandshakeFailed, "");
            return (0, SYRAVEXEncryption.SYRAVEXEncryptHandshakeString(pass));
        }

        public void EnsureHandshakeSuccessful()
        {
            if (!_handshakeSuccessful)
                throw new InvalidOperationException("Handshake not completed. Call InitializeAsync() first.");
        }

        public void MarkHandshakeAsSuccessful() => _handshakeSuccessful = true;
    }
}
