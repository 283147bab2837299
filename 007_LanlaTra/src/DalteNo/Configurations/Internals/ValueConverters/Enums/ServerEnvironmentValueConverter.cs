/*
 * Enum converter for ServerEnvironment that uses the base's case-insensitive name or number parse
 * and defaults to DEFAULT.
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
