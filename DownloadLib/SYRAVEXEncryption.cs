/*
 * Hashes and signs script text. One method returns the SHA-256 hex digest of a string. Another
 * signs JSON-shaped text built from a script and a token with RSA and SHA-512, and a third
 * verifies such a signature against an embedded public key. The signer and the checker must build
 * the same text from script and token character for character, because RSA verification covers the
 * exact UTF-8 bytes. Any change to the concatenation in one must be made in the other.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DownloadLib
{
    public class SYRAVEXEncryption
    {
        /// <summary>
        /// Returns the lowercase hex of the SHA-256 digest of the UTF-8 bytes, always 64 characters
        /// since each of the 32 hash bytes becomes two digits.
        /// </summary>
        public static string SYRAVEXEncryptHandshakeString(string script)
        {
            StringBuilder sb = new StringBuilder();
            byte[] hashValue;
            byte[] scriptBytes = Encoding.UTF8.GetBytes(script);

            using (SHA256 sha256 = SHA256.Create())
            {
                hashValue = sha256.ComputeHash(scriptBytes);

                foreach (byte b in hashValue)
                {
                    sb.Append(b.ToString("x2"));
                }
            }
            return sb.ToString();
        }

        public static string SYRAVEXEncryptScript(string script, string token)
        {
            // This layout must match the one rebuilt in SYRAVEXCheckScript exactly, or every
            // signature made here fails to verify there.
            string encryptObject = "{\"script\":\"" + script + "\",\"token\":\"" + token + "\"}";
            byte[] data = Encoding.UTF8.GetBytes(encryptObject);

            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString("<RSAKeyValue>RSA_PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>");
                
                // Uses SHA-512 as the digest and returns Base64 of the raw signature, whose byte
                // length equals the RSA key size in bytes.
                signature = rsa.SignData(data, CryptoConfig.MapNameToOID("SHA512"));
            }

            return Convert.ToBase64String(signature);
        }
        public static string SYRAVEXCheckScript(string script, string token, string signature)
        {
            string encryptObject = "{\"script\":\"" + script + "\",\"token\":\"" + token + "\"}";

            byte[] data = Encoding.UTF8.GetBytes(encryptObject);

            bool result = false;
            // Bad Base64 or a key that fails to load throws inside the try and is caught below, so
            // any failure gives a false result rather than an exception.
            try
            {
                byte[] signatureBytes = Convert.FromBase64String(signature);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString("<RSAKeyValue><Modulus>2xLdYf4IBM8Ziz2XbrmvJvakqb9wIRyG+5iTGaPMruNeUZ35Gv9pAQgk4bWnY/MH6hsxK0BqvhiobJW5Dgc/CnAD21artsCYXj660ASyP28oH91EcxGl4QRZ0RTcjjeKI8LxLewwxLzenoSlsXblpWWJE9zYRiUTDjE8o41ytIE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    result = rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA512"), signatureBytes);
                }
            }
            catch
            {
                result = false;
            }
            // The answer is a small JSON string rather than a bool, so callers read its result
            // field.
            if (result)
            {
                return ("{\"result\": true}");
            }
            return ("{\"result\": false}");
        }

        private class SYRAVEXScript
        {
            public string script;
            public string token;
        }
        private class SYRAVEXScriptWSignature
        {
            public string script;
            public string token;
            public string signature;
        }
    }
}
