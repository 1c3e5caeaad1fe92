/*
 * Turns a string holding a hex IV and a Base64 ciphertext back into plain text with AES in CBC
 * mode and PKCS7 padding, using a key read from configuration. The constructor must succeed before
 * DecryptString can run, and any failure during decryption surfaces as a CryptographicException
 * wrapping the cause.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace cyrelor.Application.Services
{
    public class DecryptionService
    {
        private readonly string _secretKey;
        private readonly byte[] _iv;

        public DecryptionService(IConfiguration config)
        {
            _secretKey = config["Encryption:Key"] ??
                throw new ArgumentNullException("Encryption key not configured");

            _iv = Encoding.UTF8.GetBytes(config["Encryption:IV"] ?? "1234567890123456");
        }

        public string DecryptString(string cipherTextWithIv)
        {
            try
            {
                // Input must be exactly one colon-separated pair, with the IV as hex first and the
                // ciphertext as Base64 second; for example, 32 hex characters yield the 16-byte IV
                // that AES requires.
                var parts = cipherTextWithIv.Split(':');
                if (parts.Length != 2)
                    throw new ArgumentException("Invalid encrypted format");

                var ivBase64 = parts[0];
                var cipherTextBase64 = parts[1];

                using (var aes = Aes.Create())
                {
                    // The key is the UTF-8 bytes of the configured string, so its byte length must
                    // be 16, 24 or 32, or AES rejects it.
                    aes.Key = Encoding.UTF8.GetBytes(_secretKey);
                    aes.IV = Convert.FromHexString(ivBase64);
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                    using var ms = new MemoryStream(Convert.FromBase64String(cipherTextBase64));
                    using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                    using var reader = new StreamReader(cs);
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Decryption failed", ex);
            }
        }
    }
}
