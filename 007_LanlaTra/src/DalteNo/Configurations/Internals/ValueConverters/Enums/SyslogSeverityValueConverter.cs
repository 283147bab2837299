/*
 * Enum converter for SyslogSeverity that uses the base's case-insensitive parse and defaults to
 * Unknown.
 */
using DalteNo.TeamServerMessages.Protect.Syslog;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class SyslogSeverityValueConverter : BaseEnumValueConverter<SyslogSeverity>
    {
        protected override SyslogSeverity GetDefaultEnumValue()
        {
            return SyslogSeverity.Unknown;
        }
    }
}
