/*
 * Converts SyslogSeverity settings using only the shared base enum conversion, reporting Unknown
 * as its default value.
 */
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class SyslogSeverityValueConverter : BaseEnumValueConverter<SyslogSeverity>
    {
        protected override SyslogSeverity GetDefaultEnumValue() => SyslogSeverity.Unknown;
    }
}
