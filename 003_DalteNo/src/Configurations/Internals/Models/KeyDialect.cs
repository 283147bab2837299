namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// Dialect of a configuration key.
    /// </summary>
    public enum KeyDialect
    {
        /// <summary>
        /// Not definitively categorized.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Cross platform. Typically uses an initial word to specify type of config and type of .NET entity.
        /// </summary>
        /// <example>
        /// '@Common:node_env'
        /// </example>
        Common = 1,

        /// <summary>
        /// The original Common dialect.
        /// </summary>
        /// <example>
        /// '**common-config-settings-node-env**'
        /// </example>
        LegacyCommon,

        /// <summary>
        /// Approximates a Unix dialect. Typically uses a capitalized entity with underscores between words.
        /// </summary>
        /// <example>
        /// '@Common:Node_Env'
        /// </example>
        Environment,

        /// <summary>
        /// Original Azure environment variables. 
        /// </summary>
        /// <example>
        /// '@env_common-config-settings-node-env@'
        /// </example>
        LegacyAzureEnvironment,

        /// <summary>
        /// On-prem legacy dialect.
        /// </summary>
        /// <example>
        /// 'common-settings.node-env'
        /// </example>
        LegacySystemConfiguration,
    }
}
