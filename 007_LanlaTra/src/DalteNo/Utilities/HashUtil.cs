using System;
using System.Security.Cryptography;
using System.Text;

namespace DalteNo.Utilities
{
    /// <summary>
    /// A collection of helpful utility methods for dealing with feature
    /// hashes in the Telrario system.
    /// </summary>
    public static class HashUtil
    {
        /// <summary>
        /// Calculate the 64-bit hash from a string.
        /// 
        /// This long value should hopefully be unique to that string uri only
        /// </summary>
        /// <param name="input">the input to hash</param>
        /// <returns>hash of request line uri</returns>
        public static long CalculateSHA1Hash(string input)
        {
            // The string is hashed as UTF-8 bytes, so the same text always gives the same value
            // across processes.
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            using (SHA1 sha1 = SHA1.Create())
            {
                // Only the first 8 of the 20 SHA-1 bytes are kept, read in machine byte order, so
                // unequal strings can share a value.
                return BitConverter.ToInt64(sha1.ComputeHash(bytes), 0);
            }
        }
    }
}
