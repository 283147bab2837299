/*
 * Converts a setting string to bool with bool.TryParse, and the default value is false.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class BoolValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(bool);
        public virtual bool TryConvert(string value, out object result)
        {
            // When parsing fails, result still receives the false that TryParse leaves in
            // parsedResult, so callers must check the returned flag.
            var success = bool.TryParse(value, out var parsedResult);

            result = parsedResult;
            return success;
        }

        public virtual object GetDefaultValue()
        {
            return false;
        }
    }
}
