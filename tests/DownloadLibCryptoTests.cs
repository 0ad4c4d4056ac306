using System;
using System.Security.Cryptography;
using System.Text;
using DownloadLib;
using Xunit;

public class DownloadLibCryptoTests
{
    [Fact]
    public void HandshakeStringIsSha256Hex()
    {
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            SYRAVEXEncryption.SYRAVEXEncryptHandshakeString("abc"));
    }

    [Fact]
    public void CheckScriptRefusesSignatureFromAnotherKey()
    {
        using (var rsa = new RSACryptoServiceProvider(1024))
        {
            byte[] data = Encoding.UTF8.GetBytes("{\"script\":\"s\",\"token\":\"t\"}");
            string signature = Convert.ToBase64String(rsa.SignData(data, CryptoConfig.MapNameToOID("SHA512")));
            Assert.Equal("{\"result\": false}", SYRAVEXEncryption.SYRAVEXCheckScript("s", "t", signature));
        }
    }

    [Fact]
    public void RsaDecryptReturnsPlainText()
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            byte[] cipher = rsa.Encrypt(Encoding.UTF8.GetBytes("secret"), true);
            byte[] plain = DDSEncryptionAndLicense.RSADecrypt(cipher, rsa.ExportParameters(true), true);
            Assert.Equal("secret", Encoding.UTF8.GetString(plain));
        }
    }
}
