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
        public static string SYRAVEXEncryptHandshakeString(string script)
        {
            StringBuilder Sb = new StringBuilder();
            string strSaltValue = script;
            byte[] arrbytHashValue;
            byte[] arrbytSaltValue = System.Text.Encoding.UTF8.GetBytes(strSaltValue);

            using (SHA256 sha256 = SHA256.Create())
            {
                arrbytHashValue = sha256.ComputeHash(arrbytSaltValue);

                foreach (byte b in arrbytHashValue)
                {
                    Sb.Append(b.ToString("x2"));
                }
            }
            return Sb.ToString();
        }

        public static string SYRAVEXEncryptScript(string script, string token)
        {
            string encryptObject = "{\"script\":\"" + script + "\",\"token\":\"" + token + "\"}";
            byte[] Data = System.Text.Encoding.UTF8.GetBytes(encryptObject);

            SHA512Managed HashTool = new SHA512Managed();
            byte[] HashValue = HashTool.ComputeHash(Data);

            byte[] encryptByte;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString("<RSAKeyValue>RSA_PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>");
                
                encryptByte = rsa.SignData(Data, CryptoConfig.MapNameToOID("SHA512"));
            }

            return Convert.ToBase64String(encryptByte);
        }
        public static string SYRAVEXCheckScript(string script, string token, string signature)
        {
            string encryptObject = "{\"script\":\"" + script + "\",\"token\":\"" + token + "\"}";

            SHA512Managed HashTool = new SHA512Managed();

            byte[] Data = System.Text.Encoding.UTF8.GetBytes(encryptObject);
            byte[] HashValue = HashTool.ComputeHash(Data);

            bool result = false;
            try
            {
                byte[] Signature = Convert.FromBase64String(signature);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString("<RSAKeyValue><Modulus>2xLdYf4IBM8Ziz2XbrmvJvakqb9wIRyG+5iTGaPMruNeUZ35Gv9pAQgk4bWnY/MH6hsxK0BqvhiobJW5Dgc/CnAD21artsCYXj660ASyP28oH91EcxGl4QRZ0RTcjjeKI8LxLewwxLzenoSlsXblpWWJE9zYRiUTDjE8o41ytIE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    result = rsa.VerifyData(Data, CryptoConfig.MapNameToOID("SHA512"), Signature);
                }
            }
            catch
            {
                result = false;
            }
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
