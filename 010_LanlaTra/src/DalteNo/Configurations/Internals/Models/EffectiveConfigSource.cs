namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// Values are fixed numbers from 0 to 8; Unknown is 0, so an unset source reads as Unknown, and
    /// DefaultValue is last at 8.
    /// </summary>
    public enum EffectiveConfigSource
    {
        /// <summary>
        /// The source of the setting is not defined.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The setting is defined as a corporate rule
        /// </summary>
        CorporateRule = 1,
        /// <summary>
        /// The configuration setting is defined in the command line
        /// </summary>
        CommandLine = 2,
        /// <summary>
        /// The value of the setting is defined in a Java jvm system variable
        /// </summary>
        JavaSystemProperty = 3,
        /// <summary>
        /// The value of the setting is defined in an environment variable
        /// </summary>
        EnvironmentVariable = 4,
        /// <summary>
        /// The value of the setting is defined in the app's configuration file
        /// </summary>
        AppConfigurationFile = 5,
        /// <summary>
        /// The value of the setting is defined in a Telrario .yaml configuration file
        /// </summary>
        UserConfigurationFile = 6,
        /// <summary>
        /// The value of the setting is defined by the user interface
        /// </summary>
        TelrarioUi = 7,
        /// <summary>
        /// The setting uses the default value as its value because it has not been defined anywhere.
        /// </summary>
        DefaultValue = 8,
    }
}
