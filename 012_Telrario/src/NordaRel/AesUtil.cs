/*
 * Decrypts Base64 text with AES, using a key derived by PBKDF2 (Rfc2898DeriveBytes) from a shared
 * secret and a salt. The decoded bytes carry their own IV ahead of the ciphertext, and
 * ReadByteArray strips it off before decryption starts. A private helper maps an int to one of ten
 * fixed strings by its remainder modulo 10.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NordaRel
{
	/// <summary>
	/// Utility methods for encrypting and decrypting property content.
	/// </summary>
	[System.Reflection.Obfuscation(ApplyToMembers = true, Exclude = false, StripAfterObfuscation = true)]
	public static class AesUtil
	{
		/// <summary>
		/// type that we provide for decryption as a method to get the key from the server
		/// </summary>
		private static string GetRandomizer(int keyRandomizer)
		{
			//choose to have the random-nth value, because the client could still pass us any int
			var mod = keyRandomizer % 10;
			// C# remainder keeps the sign of the dividend, so an input of 13 gives 3, while -3
			// gives mod -3, matches no case and falls to the default string.
			switch (mod)
			{
				case 0:
					return "AutoUpdateBehavior";
				case 1:
					return "ServerName";
				case 2:
					return "AnalyzeFiles";
				case 3:
					return "LogLevel";
				case 4:
					return "ProcessBlacklist";
				case 5:
					return "ProcessWhitelist";
				case 6:
					return "TeamServerApiKey";
				case 7:
                    return "ProxyAuth";
				case 8:
					return "TeamServerServiceKey";
				case 9:
					return "TeamServerUrl";
				default:
					return "DotnetAgent.Protected";
			}
		}

		/// <summary>
		/// Decrypts the aes string.
		/// </summary>
		/// <exception cref="ArgumentNullException">cipherText</exception>
		public static string DecryptStringAES(string cipherText, string sharedSecret, byte[] salt)
		{
			if (string.IsNullOrEmpty(cipherText)) throw new ArgumentNullException("cipherText");
			if (string.IsNullOrEmpty(sharedSecret)) throw new ArgumentNullException("sharedSecret");

			SymmetricAlgorithm aesAlg = null;
			string plaintext = null;
			try
			{
				using (var derivedBytes = new Rfc2898DeriveBytes(sharedSecret, salt))
				{
					// Decoded layout is a 4-byte length, then an IV of that length, then the
					// ciphertext up to the end of the stream.
					byte[] bytes = Convert.FromBase64String(cipherText);
					using (var msDecrypt = new MemoryStream(bytes))
					{
						using (aesAlg = new AesCryptoServiceProvider())
						{
							if (aesAlg != null)
							{
								// KeySize defaults to 256 for this provider, so 32 bytes are
								// pulled from the derived byte stream.
								aesAlg.Key = derivedBytes.GetBytes(aesAlg.KeySize / 8);
								// This must run before the CryptoStream is built, because it moves
								// msDecrypt past the length and IV so decryption begins at the
								// first ciphertext byte.
								aesAlg.IV = ReadByteArray(msDecrypt);

								ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

								using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
								using (var srDecrypt = new StreamReader(csDecrypt))
								{
									plaintext = srDecrypt.ReadToEnd();
								}
							}
						}
					}
				}
			}
			finally
			{
				// Clear disposes the algorithm and its key, and it also runs when decoding or
				// decryption throws.
				if (aesAlg != null) aesAlg.Clear();
			}

			return plaintext;
		}

		private static byte[] ReadByteArray(Stream s)
		{
			var rawLength = new byte[sizeof(int)];
			if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
			{
				throw new ArgumentException("Stream did not contain properly formatted byte array");
			}

			// The length uses BitConverter's machine byte order. On a little-endian host, bytes 10
			// 00 00 00 give a 16-byte buffer, the AES block size an IV must have. A negative
			// length makes the array allocation throw.
			var buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
			if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
			{
				throw new ArgumentException("Did not read byte array properly");
			}

			return buffer;
		}
	}
}
