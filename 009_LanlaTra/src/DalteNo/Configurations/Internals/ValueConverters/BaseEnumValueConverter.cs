/*
 * Base for converters that parse a setting into the enum TEnum through EnumHelpers.TryParse, while
 * each subclass picks the fallback through GetDefaultEnumValue.
 */
using System;

using DalteNo.Configurations.Enums;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public abstract class BaseEnumValueConverter<TEnum> : IValueConverter where TEnum : struct
    {
        private readonly Type type = typeof(TEnum);

        protected abstract TEnum GetDefaultEnumValue();

        public Type Format => type;

        public virtual bool TryConvert(string value, out object result)
        {
            var converted = EnumHelpers.TryParse<TEnum>(value, true, out var convertedEnum);
            // The parsed value is stored in result even when parsing fails, so callers must check
            // the return value.
            result = convertedEnum;
            return converted;
        }

        public object GetDefaultValue()
        {
            return GetDefaultEnumValue();
        }
    }
}
