/*
 * Turns a comma-separated setting into a string array of trimmed pieces; a null or empty input
 * fails, and GetDefaultValue supplies an empty array.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class ArrayValueConverter : IValueConverter
    {
        private readonly Type type = typeof(string[]);
        private static readonly char[] separators = new char[] { ',' };

        public virtual Type Format => type;

        public virtual bool TryConvert(string value, out object result)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // RemoveEmptyEntries runs before trimming, so "a, ,b" splits into "a", " ", "b",
                // and the loop below turns the middle piece into an empty string rather than
                // dropping it.
                var split = value.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < split.Length; i++)
                {
                    split[i] = split[i].Trim();
                }

                result = split;
                return true;
            }
            else
            {
                // Null or empty input gives a null result with a false return.
                result = null;
            }

            return false;
        }

        public virtual object GetDefaultValue()
        {
            return new string[0];
        }
    }
}
