/*
 * Parses integers with int.TryParse using the current culture and defaults to 0.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class IntValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(int);

        public virtual bool TryConvert(
            string value,
            [NotNullWhen(true)]out object result)
        {
            // Overflowing or non-numeric input fails and leaves intResult at 0, so result is a
            // boxed 0 rather than null.
            bool success = int.TryParse(value, out int intResult);
            result = intResult;
            return success;
        }

        public virtual object GetDefaultValue()
        {
            return 0;
        }
    }
}
