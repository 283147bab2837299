/*
 * Converts ServerEnvironment settings using only the shared base enum conversion, with DEFAULT as
 * the value it reports as its default.
 */
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ServerEnvironmentValueConverter : BaseEnumValueConverter<ServerEnvironment>
    {
        protected override ServerEnvironment GetDefaultEnumValue() => ServerEnvironment.DEFAULT;
    }
}
