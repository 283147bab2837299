/*
 * Shared base for the enum converters. Format is TEnum, and GetDefaultValue boxes whatever default
 * the subclass returns from GetDefaultEnumValue.
 */
using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    public abstract class BaseEnumValueConverter<TEnum> : IValueConverter where TEnum : struct
    {
        public Type Format { get; } = typeof(TEnum);
        
        protected abstract TEnum GetDefaultEnumValue();
        public object GetDefaultValue()
        {
            return GetDefaultEnumValue();
        }
    }
}
