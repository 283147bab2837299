/*
 * Parses "true" or "false" in any case with bool.TryParse and defaults to false.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class BoolValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(bool);

        public virtual bool TryConvert(
            string value, 
            [NotNullWhen(true)]out object result)
        {
            // On failure boolResult is false, so result is still a boxed false rather than null.
            bool success = bool.TryParse(value, out bool boolResult);
            result = boolResult;
            return success;
        }

        public virtual object GetDefaultValue()
        {
            return false;
        }
    }
}
