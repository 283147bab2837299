namespace DalteNo.Configurations.Enums
{
    /// <summary>
    /// Ordinal values are fixed at 0 to 2, so Daily is the default for an unset field.
    /// </summary>
    public enum AutoUpdateBehavior
    {
        /// <summary>
        /// Automatically update the library once per day
        /// </summary>
        Daily = 0,

        /// <summary>
        /// Automatically update the library when a web request is first received
        /// </summary>
        Startup = 1,

        /// <summary>
        /// Disable any automatic updates
        /// </summary>
        Disabled = 2,
    }
}
