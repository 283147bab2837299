/*
 * Splits a comma-separated string into a trimmed string array; null or empty input fails with a
 * null result.
 */
using System;

namespace DalteNo.Configurations.ValueConverters
{
    public class ArrayValueConverter : IValueConverter
    {
        public virtual Type Format => _format;

        public virtual bool TryConvert(string value, out object result)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Only zero-length pieces are dropped, so "a, ,b" yields "a", "", "b" once the
                // blank piece is trimmed.
                var values = value.Split(_splitter, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < values.Length; i++) { values[i] = values[i].Trim(); } // Trim all values
                result = values;
                return true;
            }

            result = null;
            return false;
        }

        private readonly Type _format = typeof(string[]);

        private static readonly char[] _splitter = {','};
    }
}
