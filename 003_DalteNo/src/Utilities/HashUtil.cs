/*
 * Turns a string into a 64-bit signed number by UTF-8 encoding it, hashing with SHA-1 and keeping
 * the digest's first eight bytes.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace DalteNo.Utilities
{
    public static class HashUtil
    {
        public static long CalculateSHA1Hash(string input)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                // BitConverter reads those bytes in machine byte order, so the result depends on
                // the platform's endianness.
                return BitConverter.ToInt64(sha1.ComputeHash(bytes), 0);
            }
        }
    }
}
