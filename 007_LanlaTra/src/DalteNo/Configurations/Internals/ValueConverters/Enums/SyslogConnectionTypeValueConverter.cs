/*
 * Enum converter for SyslogConnectionType that uses the base's case-insensitive parse and defaults
 * to Unencrypted.
 */
using DalteNo.TeamServerMessages.Protect.Syslog;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class SyslogConnectionTypeValueConverter : BaseEnumValueConverter<SyslogConnectionType>
    {
        protected override SyslogConnectionType GetDefaultEnumValue()
        {
            return SyslogConnectionType.Unencrypted;
        }
    }
}
