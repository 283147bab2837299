/*
 * Converts a string to a requested type, or gives that type's default; TryConvert reports success
 * through its return value.
 */
using System;

namespace DalteNo.Configurations.Internals
{
    public interface IValueConvertersContainer
    {
        bool TryConvert(Type requestedFormat, string value, out object result);

        object GetDefaultValue(Type requestedFormat);
    }
}
