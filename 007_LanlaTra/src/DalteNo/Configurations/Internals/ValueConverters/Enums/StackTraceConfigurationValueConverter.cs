/*
 * Enum converter for StackTraceConfiguration that uses the base's case-insensitive parse and
 * defaults to All.
 */
using DalteNo.Configurations.Enums;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class StackTraceConfigurationValueConverter : BaseEnumValueConverter<StackTraceConfiguration>
    {
        protected override StackTraceConfiguration GetDefaultEnumValue()
        {
            return StackTraceConfiguration.All;
        }
    }
}
