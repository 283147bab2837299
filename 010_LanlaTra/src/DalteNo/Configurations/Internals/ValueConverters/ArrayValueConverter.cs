/*
 * Describes string-array settings. Format reports string[], and the default is an empty array
 * rather than null.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class ArrayValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(string[]);
        private static readonly char[] CommaSeparator = new[] { ',' };
       
        public virtual object GetDefaultValue()
        {
            return Array.Empty<string>();
        }
       
    }
}
