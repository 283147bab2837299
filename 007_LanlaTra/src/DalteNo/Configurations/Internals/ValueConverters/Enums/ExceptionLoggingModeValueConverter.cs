/*
 * Enum converter for ExceptionLoggingMode that uses the base's case-insensitive parse and defaults
 * to Off.
 */
using DalteNo.Configurations.Enums;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ExceptionLoggingModeValueConverter : BaseEnumValueConverter<ExceptionLoggingMode>
    {
        protected override ExceptionLoggingMode GetDefaultEnumValue()
        {
            return ExceptionLoggingMode.Off;
        }
    }
}
