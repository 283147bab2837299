using System;

namespace DalteNo.RuntimeBindings
{
    internal static class HashGenerator
    {
        /// <summary>
        /// Create a deterministic hashcode for a string. This hashing algorithm was chosen
        /// because it is simple enough to be replicated in other languages.
        /// </summary>
        /// https://en.wikipedia.org/wiki/Fowler%E2%80%93Noll%E2%80%93Vo_hash_function
        /// <param name="s">String to hash.</param>
        /// <returns>uint hash value</returns>
        internal static uint ComputeStringHash(string s)
        {
            // Null hashes to 0, while an empty string hashes to the starting value 2166136261.
            if (s == null)
                return 0;

            uint rv = 2166136261;

            for (int i = 0; i < s.Length; ++i)
            {
                // Each UTF-16 code unit is hashed whole, not each byte, so other languages must
                // hash UTF-16 units to match. The product wraps modulo 2^32 because the default
                // context is unchecked.
                rv = (s[i] ^ rv) * 16777619;
            }

            return rv;
        }

    }
}
