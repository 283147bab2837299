using LanlaTra.Sensors.Model;

namespace Telrario.LocalClient.Model
{
    /// <Summary>
    /// Creates a key for a given set of attributes that represent an app/host.
    /// </Summary>
    internal static class Key
    {
        /// <summary>
        /// This is a 32-bit FNV-1a hash over UTF-16 code units, not bytes. A null input maps to 0.
        /// </summary>
        public static uint Get(string input)
        {
            const uint fnv1aOffsetBasis = 2166136261;
            const uint fnv1aPrimeNumber = 16777619;

            if (input == null)
            {
                return 0;
            }

            // We use the FNV-1a hash here.

            uint hash = fnv1aOffsetBasis;
            for (int i = 0; i < input.Length; i++)
            {
                // uint arithmetic wraps modulo 2^32 in an unchecked context. The XOR comes before
                // the multiply, as FNV-1a requires.
                hash = (input[i] ^ hash) * fnv1aPrimeNumber;
            }

            return hash;
        }
    }
}
