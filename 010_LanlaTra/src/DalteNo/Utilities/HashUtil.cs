using System;
using System.Security.Cryptography;
using System.Text;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Simple utility to calculate a hash of a string
    /// </summary>
    public static class HashUtil
    {
        /// <summary>
        /// Takes an input string and calculates a SHA1 hash of it. The bytes of the hash are conver
        /// to a 64-bit signed int
        /// </summary>
        /// <param name="input">Input string to hash</param>
        /// <returns>int64 representation of the hash value</returns>
        public static long CalculateSHA1Hash(string input)
        {
            // Strings that differ only in normalisation give different UTF-8 bytes, and so
            // different hashes.
            byte[] hashInput = Encoding.UTF8.GetBytes(input);
            using (var sha1 = SHA1.Create())
            {
                // Only the first 8 of the 20 hash bytes are used. They are read in machine byte
                // order, so the value can differ between little- and big-endian hosts.
                return BitConverter.ToInt64(sha1.ComputeHash(hashInput), 0);
            }
        }
    }
}
