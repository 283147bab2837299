/*
 * Converts StackTraceConfiguration settings using only the shared base enum conversion, reporting
 * All as its default value.
 */
using DalteNo.Configurations.Enums;
using DalteNo.Configurations.Internals.ValueConverters;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class StackTraceConfigurationValueConverter : BaseEnumValueConverter<StackTraceConfiguration>
    {
        protected override StackTraceConfiguration GetDefaultEnumValue() => StackTraceConfiguration.All;
    }
}
