using System;
using System.IO;
using System.Security.Cryptography;

namespace DiscoveryService.Utils
{
	static class CryptoUtil
	{
		/// <summary>
		/// Decrypt AES encrypted String
		/// </summary>
		/// <param name="cipherText">text to be decrypted</param>
		/// <returns>Decrypted text</returns>
		internal static string DecryptStringAES(string cipherText)
		{
			// Null or empty input returns null without attempting decryption.
			if (String.IsNullOrEmpty(cipherText))
			{
				return null;
			}
			var _key = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER_AES_KEY_32_BYTES_XXX"); 
			var _iv = System.Text.Encoding.UTF8.GetBytes(""); 

			// Malformed base64 throws FormatException here, and nothing in this method catches it.
			byte[] d = Convert.FromBase64String(cipherText);

			string plainText = DecryptStringFromBytes(d, _key, _iv);
			return plainText;
		}

		/// <summary>
		/// Decrypt bytes to string
		/// </summary>
		/// <param name="cipherText">bytes to be decrypted</param>
		/// <param name="key">key</param>
		/// <param name="iv">iv</param>
		/// <returns>Decrypted string</returns>
		internal static string DecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
		{
			if (cipherText == null || cipherText.Length == 0)
			{
				// Empty arrays are rejected with ArgumentNullException, the same as null.
				throw new ArgumentNullException("cipherText");
			}
			if (key == null || key.Length == 0)
			{
				throw new ArgumentNullException("key");
			}

			string plaintext = null;

			

			using (var rijAlg = new RijndaelManaged())
			{
				rijAlg.Mode = CipherMode.ECB;
				rijAlg.Padding = PaddingMode.PKCS7;
				// The key must be 16, 24 or 32 bytes. Any other length throws here, outside the
				// try, so the error reaches the caller instead of becoming "keyError".
				rijAlg.Key = key;
				var decryptor = rijAlg.CreateDecryptor(rijAlg.Key, null);
				try
				{
					using (MemoryStream msDecrypt = new MemoryStream(cipherText))
					{
						using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
						{
							using (StreamReader srDecrypt = new StreamReader(csDecrypt))
							{
								// Read the decrypted bytes from the decrypting stream
								// and place them in a string.
								plaintext = srDecrypt.ReadToEnd();
							}
						}
					}
				}
				catch
				{
					// Any decryption failure, such as a wrong key or bad padding, returns the
					// literal "keyError" instead of throwing. Callers must compare against that
					// text.
					plaintext = "keyError";
				}
			}

			return plaintext;
		}

		/// <summary>
		/// Generate checksum of buffer using SHA256
		/// </summary>
		/// <param name="data">buffer to be checksum verified</param>
		/// <returns>failure return empty string</returns>
		internal static string GetSHAChecksum(byte[] data)
		{
			try
			{
                // Produces 64 uppercase hex characters with the dashes removed. Null data is
                // caught and returns an empty string.
                return BitConverter.ToString(SHA256.Create("SHA256").ComputeHash(data)).Replace("-", String.Empty);
			}
			catch (Exception)
			{
				Shared.Logger?.Error("Error while getting SHA of buffer.");
				return String.Empty;
			}
		}

		/// <summary>
		/// Generate checksum of File using SHA256
		/// </summary>
		/// <param name="file">file to be checksum verified</param>
		/// <returns>failure return empty string</returns>
		internal static string GetSHAChecksum(string file)
		{
			string result = string.Empty;
			try
			{
				// A missing or unreadable file is logged and yields an empty string.
				using (FileStream stream = File.OpenRead(file))
				{
                    var hashAlgorithm = SHA256.Create("SHA256");
					byte[] hash = hashAlgorithm.ComputeHash(stream);
					result = BitConverter.ToString(hash).Replace("-", string.Empty);
				}
			}
			catch (Exception)
			{
				Shared.Logger?.Error("Error while getting SHA of File.");

			}
			return result;
		}
	}
}
