/*
 * An extension method that returns true for null, empty or all-whitespace strings. It stops
 * scanning at the first character that is not whitespace.
 */
using System;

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
            for (var i = 0; i < value.Length; i++)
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
