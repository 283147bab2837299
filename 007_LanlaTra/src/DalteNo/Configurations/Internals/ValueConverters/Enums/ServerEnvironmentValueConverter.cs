using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ServerEnvironmentValueConverter : BaseEnumValueConverter<ServerEnvironment>
    {
        protected override ServerEnvironment GetDefaultEnumValue()
        {
            // Default used when the setting is missing or unparsable.
            return ServerEnvironment.DEFAULT;
        }
    }
}
