namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Represents the configuration level of stack traces
    /// </summary>
    public enum StackTraceConfiguration
    {
        /// <summary>
        /// Ordered from most to least detail.
        /// </summary>
        Full, // Full stack traces
        Limited, // Full stack traces but limited number of lines from internal code
        Minimal, // No user code in stack traces (Hides many vulnerabilities)
    }
}
