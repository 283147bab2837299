/*
 * Sets Off as the default ExceptionLoggingMode value, exposed through the base class's
 * GetDefaultValue and Format.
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
