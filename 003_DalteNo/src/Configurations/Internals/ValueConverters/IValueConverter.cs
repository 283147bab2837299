/*
 * One converter per target Type: TryConvert parses strings, GetDefaultValue supplies the fallback
 * value.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public interface IValueConverter
    {
        Type Format { get; }

        bool TryConvert(string value, out object result);

        object GetDefaultValue();
    }
}
