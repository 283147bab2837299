/*
 * Converts a setting string to int with int.TryParse, and the default value is 0.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class IntValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(int);
        public virtual bool TryConvert(string value, out object result)
        {
            // Text that is non-numeric or outside the int range fails and leaves 0 in result. Text
            // such as 1_000 also fails int.TryParse, while StandardValueOverrider strips
            // underscores from int values.
            var success = int.TryParse(value, out var parsedResult);

            result = parsedResult;
            return success;
        }

        public virtual object GetDefaultValue()
        {
            return 0;
        }
    }
}
