using System;
using System.Diagnostics.CodeAnalysis;
namespace DalteNo.Configurations.Internals.ValueConverters
{
    /// <summary>
    /// Sometimes, people configure the enum based off the name in code vs. the value.
    /// So we're gonna expose a fallback to parse those values in their own enum class
    /// </summary>
    public abstract class BaseEnumValueConverter<TEnum> : IValueConverter
        where TEnum : struct
    {
        /// <summary>
        /// Lets the caller pick this converter for settings of type TEnum.
        /// </summary>
        public Type Format { get; } = typeof(TEnum);

        /// <summary>
        /// Matches names case-insensitively; Enum.TryParse also accepts numeric strings, so "2"
        /// gives the member with value 2 even if no such name exists.
        /// </summary>
        public virtual bool TryConvert(
            string value, 
            [NotNullWhen(true)] out object result)
        {
            bool success = Enum.TryParse<TEnum>(
                    value,
                    ignoreCase: true,
                    out TEnum enumResult);

            // On failure result holds default(TEnum) while false is returned, so callers must
            // check the result flag.
            result = enumResult;
            return success;
        }

        public object GetDefaultValue()
        {
            return GetDefaultEnumValue();
        }

        protected abstract TEnum GetDefaultEnumValue();
    }
}
