/*
 * Holds string constants that name the configuration value providers, so other code can refer to
 * each provider by one shared name.
 */
namespace DalteNo.Configurations
{
    /// <summary>
    /// Names of the configuration value providers.
    /// </summary>
    public static class ValueProviderNames
    {
        /// <summary>
        /// Being const, these values are copied into every assembly that uses them, so changing one
        /// needs those callers rebuilt.
        /// </summary>
        public const string AppSettings = "telrario-ui-app-settings";
        public const string Defaults = "defaults";
        public const string Environment = "environment";
        public const string OverrideFile = "override-file";
        public const string ServerFeatures = "telrario-ui-server-settings";
        public const string WebConfig = "netframework-system-configuration";
        public const string Yaml = "yaml-config";

        public const string Internal = "internal";
    }
}
