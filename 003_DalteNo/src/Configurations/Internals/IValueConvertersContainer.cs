/*
 * Converts configuration strings to a requested Type, or supplies that Type's default value.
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
