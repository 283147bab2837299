/*
 * Sets All as the default StackTraceConfiguration value, exposed through the base class's
 * GetDefaultValue and Format.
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
