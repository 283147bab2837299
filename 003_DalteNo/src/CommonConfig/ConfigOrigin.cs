namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Represents where the config file was found
    /// </summary>
    public enum ConfigOrigin
    {
        /// <summary>
        /// Default member, so an uninitialized ConfigOrigin reads as not found.
        /// </summary>
        NotFound, // the config file was not found
        DefaultLocation, // the config file was found in the default location
        NetCoreFallback, // the config file was found via netcore fallback
        EnvironmentVariable, // the config file as retrieved from the environment variables
    }
}
