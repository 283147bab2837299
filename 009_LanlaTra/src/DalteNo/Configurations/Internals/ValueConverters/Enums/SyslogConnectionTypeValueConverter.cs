/*
 * Converts SyslogConnectionType settings using only the shared base enum conversion, reporting
 * Unencrypted as its default value.
 */
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class SyslogConnectionTypeValueConverter : BaseEnumValueConverter<SyslogConnectionType>
    {
        protected override SyslogConnectionType GetDefaultEnumValue() => SyslogConnectionType.Unencrypted;
    }
}
