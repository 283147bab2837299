/*
 * Sets Unencrypted as the default SyslogConnectionType value, exposed through the base class's
 * GetDefaultValue and Format.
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
