/*
 * Checks a license by asking a local HTTP service and verifying its RSA-signed answer.
 * DDSCheckLicense signs the caller's token with DDSEncryptToken, sends token and signature as
 * URL-encoded JSON in the query string to a localhost endpoint, and blocks until the reply
 * arrives. A successful reply is deserialized, and its fields are rewritten into a fixed JSON
 * string. DDSCheckReply then verifies the service's signature over that string against an embedded
 * public key and returns the license flags as JSON. Errors come back as JSON objects with an error
 * field rather than as exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace DownloadLib {
    public class DDSEncryptionAndLicense {


        /// <summary>
        /// Sends the request on a new HttpClient, which is disposed once the response arrives;
        /// callers read the response through Task.Result.
        /// </summary>
        private static async Task<HttpResponseMessage> DDSDoCall(HttpRequestMessage request) {
            request.Headers.Accept.Clear();

            using (HttpClient client = new HttpClient()) {
                return await client.SendAsync(request);
            }
        }

        private static string DDSDeObfuscate(string token, string timestamp) {
            int sum = 0;
            int p = 0;
            int[] charInt = new int[token.Length];
            char[] ar = new char[token.Length];

            foreach (char c in timestamp) {
                sum += c;
            }
            // Each pass overwrites p, so only the last digit of the sum is kept and p is always
            // 0..9.
            foreach (char c in sum.ToString()) {
                p = Convert.ToInt32(c.ToString());
            }
            int i = 0;
            foreach (char c in token) {
                charInt[i] = c - p;
                i++;
            }
            i = 0;
            foreach (int r in charInt) {

                ar[i] = (char)r;
                i++;
            }
            return new string(ar);
        }

        /// <summary>
        /// Adds p to each character code. With timestamp "12" (p=9), the token "a" becomes "j".
        /// </summary>
        private static string DDSObfuscate(string token, string timestamp) {
            int sum = 0;
            int p = 0;
            int[] charInt = new int[token.Length];
            char[] ar = new char[token.Length];

            foreach (char c in timestamp) {
                sum += c;
            }
            foreach (char c in sum.ToString()) {
                p = Convert.ToInt32(c.ToString());
            }
            int i = 0;
            foreach (char c in token) {
                charInt[i] = c + p;
                i++;
            }
            i = 0;
            foreach (int r in charInt) {
                ar[i] = (char)r;
                i++;
            }
            return new string(ar);
        }
        public static string DDSCheckLicense(string token, string lic_uri, string timestamp) {

            string signature = DDSEncryptToken((@"{""token"":""" + token + @"""}"));

            HttpRequestMessage request = new HttpRequestMessage();

            string theCall = (@"{""token"":""" + token + @""",""signature"":""" + signature + @"""}");

            // UrlEncode escapes the JSON so that it travels as the single value of the json query
            // parameter.
            request = new HttpRequestMessage(HttpMethod.Get, "http://localhost:" + lic_uri + @"?json=" + HttpUtility.UrlEncode(theCall));
                
            try {
                Task<HttpResponseMessage> ret = DDSDoCall(request);


                // Result blocks until the call finishes; a failed send surfaces here as an
                // AggregateException, which is caught below.
                if (ret.Result.IsSuccessStatusCode) {

                    DDSTokenReplyAndSignature reply = Newtonsoft.Json.JsonConvert.DeserializeObject<DDSTokenReplyAndSignature>(new StreamReader(ret.Result.Content.ReadAsStreamAsync().Result, Encoding.UTF8).ReadToEnd());

                    // Rebuilds the exact string the service is expected to have signed.
                    // bool.ToString gives "True", so ToLower turns it into a JSON literal.
                    // Example: flags true/false and token "abc" give
                    // {"licenseInformation":{"esboLicense":true,"esboVdiLicense":false},"token":"abc"};
                    // any byte of difference makes verification fail. A reply without
                    // licenseInformation throws NullReferenceException, which the
                    // AggregateException handler does not catch.
                    return (DDSCheckReply(reply, @"{""licenseInformation"":{""esboLicense"":" + reply.licenseInformation.esboLicense.ToString().ToLower() + @",""esboVdiLicense"":" + reply.licenseInformation.esboVdiLicense.ToString().ToLower() + @"},""token"":""" + reply.token.ToString() + @"""}"));
                    
                } else if (ret.Result.StatusCode == HttpStatusCode.Forbidden) {
                    // A 403 is reported as tampering instead of by its status name.
                    return "{\"error\": \"tampered\"}";
                } else {
                    // Other statuses return the HttpStatusCode enum name, e.g. "NotFound".
                    return "{\"error\": \"" + ret.Result.StatusCode.ToString() + "\"}";
                }
            } catch (AggregateException e) {
                // The whole exception text, including the stack trace, goes into the error field
                // without JSON escaping.
                return "{\"error\": \"" + e.ToString() + "\"}";
            }
        }

        /// <summary>
        /// Matches the licenseInformation object in the service's reply; the field names must equal
        /// the JSON keys for Json.NET to fill them.
        /// </summary>
        private class DDSReply {
            public bool esboLicense;
            public bool esboVdiLicense;
        }
        private class DDSTokenReplyAndSignature {
            public DDSReply licenseInformation;
            public string token;
            public string signature;
        }

        /// <summary>
        /// Checks ddsReply.signature, decoded from base64, as an RSA SHA-512 signature over
        /// callWithoutSignature, using the embedded public key. A malformed base64 string throws
        /// FormatException.
        /// </summary>
        private static string DDSCheckReply(DDSTokenReplyAndSignature ddsReply, string callWithoutSignature) {
            string ddsToken = ddsReply.token;

            byte[] dataToSign = Encoding.UTF8.GetBytes(ddsToken);
            SHA512Managed sh = new SHA512Managed();

            byte[] b = Encoding.UTF8.GetBytes(callWithoutSignature);

            sh.ComputeHash(b);
            sh.ComputeHash(dataToSign);

            // retrieve signature
            byte[] signature2 = Convert.FromBase64String(ddsReply.signature);
            bool success = false;
            using (RSACryptoServiceProvider rsaVerifier = new RSACryptoServiceProvider()) {
                rsaVerifier.FromXmlString("<RSAKeyValue><Modulus>5Itr4/NUw5dJ4k+eofi6I1izndZT0SZelVQNA+YGA4Od34R0L2LGANNJEJiE+qMxiqI6+vmAvhalsgoWbjR20e8YiriJHTtuu+BkUDN+TQ5mtZqlx/bQWDmw5YvlO/gdRXXEXAylwJNl5Gdbdo/D8+eX4ilrPlSbrUVop5PAGs0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");

                success = rsaVerifier.VerifyData(b, CryptoConfig.MapNameToOID("SHA512"), signature2);
            }

            if (success) {
                string esboLic = ddsReply.licenseInformation.esboLicense == true ? "true" : "false";
                string esboVdiLicense = ddsReply.licenseInformation.esboVdiLicense == true ? "true" : "false";

                // The success output uses snake_case keys, unlike the service's camelCase reply.
                return "{\"esbo_license\": " + esboLic + ", \"esbo_vdi_license\": " + esboVdiLicense + "}";
            } else {
                return "{\"error\": \" Signature does not match. \"}";
            }
        }

        /// <summary>
        /// Signs token with the embedded private key using SHA-512 and returns the signature as
        /// base64; DDSCheckLicense sends it alongside the token.
        /// </summary>
        private static string DDSEncryptToken(string token)
        {
            byte[] dataToSign = Encoding.UTF8.GetBytes(token);
            SHA512Managed sh = new SHA512Managed();

            sh.ComputeHash(dataToSign);
            byte[] encrypted;
            using (RSACryptoServiceProvider rsaSigner = new RSACryptoServiceProvider()) {
                rsaSigner.FromXmlString(
"RSA_PRIVATE_KEY_XML_PLACEHOLDER");
                encrypted = rsaSigner.SignData(dataToSign, CryptoConfig.MapNameToOID("SHA512"));
            }

            return Convert.ToBase64String(encrypted);
        }

        private static byte[] RSAEncrypt(byte[] DataToEncrypt, RSAParameters RSAKeyInfo, bool DoOAEPPadding) {
            try {
                byte[] encryptedData;
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider()) {
                    RSA.ImportParameters(RSAKeyInfo);


                    encryptedData = RSA.SignData(DataToEncrypt, CryptoConfig.MapNameToOID("SHA512"));
                }
                return (encryptedData);
            } catch (CryptographicException e) {
                Console.WriteLine(e.Message);

                return null;
            }
        }

        /// <summary>
        /// Decrypts with OAEP padding when DoOAEPPadding is true and with PKCS#1 v1.5 otherwise. On
        /// a CryptographicException it prints the exception and returns null, so callers must check
        /// for null.
        /// </summary>
        public static byte[] RSADecrypt(byte[] DataToDecrypt, RSAParameters RSAKeyInfo, bool DoOAEPPadding) {
            try {
                byte[] decryptedData;
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider()) {
                    RSA.ImportParameters(RSAKeyInfo);

                    decryptedData = RSA.Decrypt(DataToDecrypt, DoOAEPPadding);
                }
                return decryptedData;
            } catch (CryptographicException e) {
                Console.WriteLine(e.ToString());

                return null;
            }
        }
    }
}
