/*
 * Passes a setting through unchanged as a string; null or empty input fails, and the default value
 * is null.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class StringValueConverter : IValueConverter
    {
        private readonly Type type = typeof(string);

        public virtual Type Format => type;

        public virtual bool TryConvert(string value, out object result)
        {
            // result keeps the input even on a false return, so an empty string still comes back
            // in result.
            result = value;
            return !String.IsNullOrEmpty(value);
        }

        public virtual object GetDefaultValue()
        {
            return null;
        }
    }
}
