/*
 * Passes text through unchanged; null or empty input reports failure yet still comes back as the
 * result.
 */
using System;

namespace DalteNo.Configurations.ValueConverters
{
    public class StringValueConverter : IValueConverter
    {
        public virtual Type Format => _format;

        public virtual bool TryConvert(string value, out object result)
        {
            result = value;
            return !string.IsNullOrEmpty(value);
        }

        private readonly Type _format = typeof(string);
    }
}
