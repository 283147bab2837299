/*
 * Hashes a string's UTF-8 bytes with SHA-256 and returns the digest as lowercase hex, using a
 * fresh algorithm instance for each call.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalteNo.Telemetry.Data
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

        private static string HashInFormat(HashAlgorithm algorithm, string text)
        {
            var data = algorithm.ComputeHash(Encoding.UTF8.GetBytes(text));
            
            var hexa = new StringBuilder();
            for (var i = 0; i < data.Length; i++)
            {
                // The x2 format pads each byte to two digits, so 10 becomes "0a" and the digest
                // always yields 64 characters.
                hexa.AppendFormat("{0:x2}", data[i]);
            }

            return hexa.ToString();
        }
    }
}
