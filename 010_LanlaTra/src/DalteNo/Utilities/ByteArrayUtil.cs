/*
 * Finds the first offset where a byte pattern occurs in a byte array, trying each offset in turn
 * with IsMatch comparing byte by byte. Null, empty or oversized input, or no match, returns -1.
 */
namespace DalteNo.Utilities
{
    public static class ByteArrayUtil
    {
        public static int Locate(byte[] array, byte[] pattern)
        {
            if ((array == null) || (pattern == null) || array.Length == 0 || pattern.Length == 0
                || pattern.Length > array.Length)
                return -1;

            for (int i = 0; i < array.Length; i++)
            {
                // Stops once fewer than pattern.Length bytes remain: with an array of 5 and a
                // pattern of 3, only offsets 0 to 2 are tried.
                if (array.Length - i < pattern.Length)
                    return -1;

                if (IsMatch(array, i, pattern))
                    return i;
            }

            return -1;
        }

        private static bool IsMatch(byte[] array, int position, byte[] pattern)
        {
            if (pattern.Length > (array.Length - position))
                return false;

            for (int i = 0; i < pattern.Length; i++)
            {
                if (array[position + i] != (pattern[i]))
                    return false;
            }

            return true;
        }
    }
}
