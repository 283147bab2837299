/*
 * Sets Unknown as the default SyslogSeverity value, exposed through the base class's
 * GetDefaultValue and Format.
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
