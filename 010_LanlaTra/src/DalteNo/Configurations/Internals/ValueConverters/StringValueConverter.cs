/*
 * Describes string settings, whose default value is null rather than an empty string.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public class StringValueConverter : IValueConverter
    {
        public virtual Type Format { get; } = typeof(string);
        public virtual object GetDefaultValue()
        {
            return (string) null;
        }
    }
}
