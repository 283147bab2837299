/*
 * Computes a 32-bit FNV-1a hash of a string, one UTF-16 character at a time.
 */
using DalteNo.Logs;

namespace LanlaTraNetFramework.Sensors
{
    internal sealed class HashHelpers
    {
        private const uint FnvPrime = 16777619;
        private const uint FnvOffsetBasis = 2166136261;

        internal static uint CalculateHash(string caller)
        {
            uint num = 0;
            // Null gives 0. An empty string gives the offset basis, 2166136261. Overflow wraps
            // unless the build uses checked arithmetic.
            if (caller != null)
            {
                num = FnvOffsetBasis;
                for (int i = 0; i < caller.Length; i++)
                    num = (caller[i] ^ num) * FnvPrime;
            }
            return num;
        }
    }
}
