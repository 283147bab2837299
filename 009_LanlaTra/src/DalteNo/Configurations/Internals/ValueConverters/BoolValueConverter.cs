/*
 * Parses a setting as a bool with bool.TryParse, which accepts "true" or "false" in any letter
 * case; the default value is false.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class BoolValueConverter : IValueConverter
    {
        private readonly Type type = typeof(bool);

        public virtual Type Format => type;

        public virtual bool TryConvert(string value, out object result)
        {
            var converted = bool.TryParse(value, out var parsed);
            // On failure parsed is false, so result holds false alongside a false return.
            result = parsed;
            return converted;
        }

        public virtual object GetDefaultValue()
        {
            return false;
        }
    }
}
