/*
 * Hashes text by encoding it as UTF-8, computing SHA-256 and returning 64 lower-case hex
 * characters, two for each hash byte.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalteNo.Telemetry
{
	public class Sha256Hasher
	{
		public string Hash(string text)
		{
			using (var sha256 = SHA256.Create())
			{
				return HashInFormat(sha256, text);
			}
		}

		private static string HashInFormat(
			HashAlgorithm algorithm,
			string text)
		{
			var input = Encoding.UTF8.GetBytes(text);
			var hash = algorithm.ComputeHash(input);
			var stringBuilder = new StringBuilder();

			foreach (var item in hash)
			{
				// x2 zero-pads each byte, so 0x0a becomes "0a" rather than "a".
				stringBuilder.AppendFormat("{0:x2}", item);
			}

			return stringBuilder.ToString();
		}
	}
}
