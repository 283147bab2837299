/*
 * Turns a comma-separated string into an array of trimmed items, and defaults to an empty array.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class ArrayValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(string[]);

        public virtual bool TryConvert(
            string value, 
            [NotNullWhen(true)] out object result)
        {
            // The loop body runs at most once and acts as an if, so null or empty input fails.
            while (string.IsNullOrEmpty(value) == false)
            {
                // Empty segments are dropped before trimming, so a whitespace-only segment
                // survives as an empty string: "a, ,b" gives ["a", "", "b"], while ",," succeeds
                // with no items.
                string[] items = value.Split(CommaSeparator, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = items[i].Trim();
                }
                result = items;
                return true;
            }
            result = default;
            return false;
        }

        public virtual object GetDefaultValue()
        {
            return new string[] { };
        }

        private static readonly char[] CommaSeparator = { ',' };
    }
}
