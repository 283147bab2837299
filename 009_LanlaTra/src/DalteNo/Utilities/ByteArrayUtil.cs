/*
 * Finds the first index where a byte pattern occurs in an array by trying each start position in
 * turn and comparing byte by byte.
 */
namespace DalteNo.Utilities
{
    public static class ByteArrayUtil
    {
        public static int Locate(byte[] array, byte[] pattern)
        {
            // Null, empty or too-long inputs return -1, the same as no match.
            if (array == null || pattern == null || array.Length == 0 || pattern.Length == 0 ||
                pattern.Length > array.Length)
                return -1;

            for (var i = 0; i < array.Length; i++)
                if (Equals(array, i, pattern))
                    return i;

            return -1;
        }

        private static bool Equals(byte[] data, int index, byte[] value)
        {
            var length = value.Length;

            // For example, with 5 bytes, index 3 and a 3-byte pattern, only 2 bytes remain, so the
            // result is false.
            if (length > data.Length - index)
                return false;

            for (var i = 0; i < value.Length; i++)
                if (data[index + i] != value[i])
                    return false;

            return true;
        }
    }
}
