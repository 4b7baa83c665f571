/*
 * Encrypts and decrypts strings with AES, exchanging the ciphertext as Base64. The key is made
 * from the first 16 characters of a class constant, and the IV is fixed. Encrypt and Decrypt wrap
 * the private helpers, write any error to the console and return an empty string instead of
 * throwing, so a caller cannot tell a failure from an empty result. Decrypt returns null for null
 * or empty input.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DiscoveryService.Utils
{
    public class UiPasswordEncryptionUtils
    {
        private static readonly string Key = "PLACEHOLDER_ENCRYPTION_KEY_32CHR";
        private static readonly string Algorithm = "AES";

        public static string Encrypt(string content)
        {
            try
            {
                return AesEncrypt(content, Key);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to encrypt data. Error = " + e.Message);
                return string.Empty;
            }
        }

        public static string Decrypt(string encrypt)
        {
            try
            {
                return AesDecrypt(encrypt, Key);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to decrypt data. Error = " + e.Message);
                return string.Empty;
            }
        }

        private static byte[] AesEncryptToBytes(string content, string encryptKey)
        {
            using (Aes aes = Aes.Create())
            {
                // Sixteen ASCII characters encode to 16 UTF-8 bytes, which makes this an AES-128
                // key. Any multi-byte character would give a length that Aes rejects.
                aes.Key = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 16));
                // The IV is fixed, so decryption must use the same one, and the same plaintext
                // always produces the same Base64 text.
                aes.IV = new byte[16];

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(content);
                    }
                    // ToArray is read after the CryptoStream has been disposed, because disposing
                    // writes the final padded block into the MemoryStream.
                    return msEncrypt.ToArray();
                }
            }
        }

        private static string AesEncrypt(string content, string encryptKey)
        {
            byte[] encryptedBytes = AesEncryptToBytes(content, encryptKey);
            return Convert.ToBase64String(encryptedBytes);
        }

        private static string AesDecryptByBytes(byte[] encryptBytes, string decryptKey)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 16));
                aes.IV = new byte[16];

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (var msDecrypt = new MemoryStream(encryptBytes))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (var swDecrypt = new StreamReader(csDecrypt))
                    {
                        return swDecrypt.ReadToEnd();
                    }
                }
            }
        }

        private static string AesDecrypt(string encryptStr, string decryptKey)
        {
            if (string.IsNullOrEmpty(encryptStr))
            {
                return null;
            }
            // Invalid Base64 throws here, and Decrypt turns that into an empty string.
            byte[] encryptBytes = Convert.FromBase64String(encryptStr);
            return AesDecryptByBytes(encryptBytes, decryptKey);
        }

        public static string Base64Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static byte[] Base64Decode(string base64Code)
        {
            // Returns null instead of an empty array for null or empty input.
            return string.IsNullOrEmpty(base64Code) ? null : Convert.FromBase64String(base64Code);
        }
    }
}
