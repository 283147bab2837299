/*
 * Parses a boolean with bool.TryParse; on failure the result is still set to a boxed false, and
 * false is returned.
 */
using System;

namespace DalteNo.Configurations.ValueConverters
{
    public class BoolValueConverter : IValueConverter
    {
        public virtual Type Format => _format;

        public virtual bool TryConvert(string value, out object result)
        {
            bool success = bool.TryParse(value, out var possibleResult);
            result = possibleResult;
            return success;
        }

        private readonly Type _format = typeof(bool);
    }
}
