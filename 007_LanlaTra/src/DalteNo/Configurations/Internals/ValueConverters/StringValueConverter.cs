/*
 * Passes the raw string through unchanged. Null or empty input counts as failure, and the default
 * value is null.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class StringValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(string);

        public virtual bool TryConvert(
            string value, 
            [NotNullWhen(true)]out object result)
        {
            // result is assigned even when conversion fails, so empty input comes back as ""
            // together with false.
            result = value;
            return string.IsNullOrEmpty(value) == false;
        }

        public virtual object GetDefaultValue()
        {
            return null;
        }
    }
}
