/*
 * Parses a setting as an int with int.TryParse, and the default value is 0.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class IntValueConverter : IValueConverter
    {
        private readonly Type type = typeof(int);

        public virtual Type Format => type;

        public virtual bool TryConvert(string value, out object result)
        {
            // Text like "1_000", or a number beyond the int range, fails and leaves result at 0.
            var converted = int.TryParse(value, out var parsed);
            result = parsed;
            return converted;
        }

        public virtual object GetDefaultValue()
        {
            return 0;
        }
    }
}
