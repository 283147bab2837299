/*
 * Parses an integer with int.TryParse; on failure the result is a boxed zero rather than null, and
 * false is returned.
 */
using System;

namespace DalteNo.Configurations.ValueConverters
{
    public class IntValueConverter : IValueConverter
    {
        public virtual Type Format => _format;

        public virtual bool TryConvert(string value, out object result)
        {
            bool success = int.TryParse(value, out var possibleResult);
            result = possibleResult;
            return success;
        }

        private readonly Type _format = typeof(int);
    }
}
