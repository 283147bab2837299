/*
 * Turns a string into the SHA-256 digest of its UTF-8 bytes, written as 64 lowercase hex
 * characters; each call creates and disposes its own algorithm instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalteNo.Telemetry
{
    public class Sha256Hasher
    {
        public string Hash(string text)
        {
            using var algorithm = SHA256.Create();
            return HashInFormat(algorithm, text);
        }

        private static string HashInFormat(HashAlgorithm algorithm, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var hash = algorithm.ComputeHash(bytes);
            var builder = new StringBuilder();
            for (var i = 0; i < hash.Length; i++)
            {
                // x2 means format as lowercase hex
                builder.AppendFormat("{0:x2}", hash[i]);
            }
            
            return builder.ToString();
        }

    }
}
