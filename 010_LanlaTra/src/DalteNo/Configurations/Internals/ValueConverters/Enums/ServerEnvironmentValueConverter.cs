/*
 * Sets DEFAULT as the default ServerEnvironment value, exposed through the base class's
 * GetDefaultValue and Format.
 */
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ServerEnvironmentValueConverter : BaseEnumValueConverter<ServerEnvironment>
    {
        protected override ServerEnvironment GetDefaultEnumValue()
        {
            return ServerEnvironment.DEFAULT;
        }
    }
}
