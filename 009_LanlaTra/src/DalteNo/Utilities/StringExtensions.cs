/*
 * Treats null, empty and all-whitespace strings as blank by scanning until the first character
 * that char.IsWhiteSpace rejects.
 */
namespace DalteNo.Utilities
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            if (value == null)
            {
                return true;
            }

            for (int i = 0; i < value.Length; ++i)
            {
                if (!char.IsWhiteSpace(value[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
