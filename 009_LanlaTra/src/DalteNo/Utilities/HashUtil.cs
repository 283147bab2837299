/*
 * Reduces a string to a 64-bit number by taking the SHA-1 digest of its UTF-8 bytes and reading
 * the first eight bytes as a long.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DalteNo.Utilities
{
    public static class HashUtil
    {
        /// <summary>
        /// SHA1 Hash on a string.
        /// </summary>
        public static long CalculateSHA1Hash(string input)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(input);
            using (SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider())
            {
                // BitConverter uses the host's byte order, so the result depends on endianness.
                return BitConverter.ToInt64(cryptoTransformSHA1.ComputeHash(buffer), 0);
            }
        }
    }
}
