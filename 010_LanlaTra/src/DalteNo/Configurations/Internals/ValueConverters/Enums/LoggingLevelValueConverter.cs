/*
 * Sets Warning as the default LoggingLevel value, exposed through the base class's
 * GetDefaultValue.
 */
using DalteNo.Logs;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class LoggingLevelValueConverter : BaseEnumValueConverter<LoggingLevel>
    {
        protected override LoggingLevel GetDefaultEnumValue()
        {
            return LoggingLevel.Warning;
        }
    }
}
