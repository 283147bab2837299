/*
 * Sets WARN as the default TeamServerLogLevel value, exposed through the base class's
 * GetDefaultValue and Format.
 */
using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class LogLevelValueConverter : BaseEnumValueConverter<TeamServerLogLevel>
    {
        protected override TeamServerLogLevel GetDefaultEnumValue()
        {
            return TeamServerLogLevel.WARN;
        }
    }
}
