/*
 * Adds an IsNullOrWhiteSpace extension that is true for null, or when trimming leaves an empty
 * string.
 */
namespace DalteNo.Config
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            if (value == null)
            {
                return true;
            }
            return string.IsNullOrEmpty(value.Trim());
        }
    }
}
