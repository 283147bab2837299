/*
 * Declares one configuration key name, "enable", in an attribute-marked static class.
 */
using DalteNo.Configurations;

namespace DalteNo.CommonConfig
{
    [ConfigurationKeysDefinition]
    public static class ConfigKeys
    {
        public const string enable = "enable";
    }
}
