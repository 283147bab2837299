namespace DalteNo.Config
{
    /// <summary>
    /// Enumeration values for stack trace configuration options.
    /// </summary>
    public enum StackTraceConfiguration
    {
        /// <summary>
        /// Ordered from most to least stack detail.
        /// </summary>
        Full,
        Limited,
        Minimal
    }

    /// <summary>
    /// A possible value for the Assess.Log.Detail configuration value
    /// </summary>
    public enum AssessEventDetail
    {
        /// <summary>
        /// Minimal is the first member, so it is the default value.
        /// </summary>
        Minimal,
        Full
    }
}
