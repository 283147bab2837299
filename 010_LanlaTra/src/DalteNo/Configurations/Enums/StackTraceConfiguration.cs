namespace DalteNo.Configurations.Enums
{
    /// <summary>
    /// All is 0, so an unset value reports every stack trace; the order mirrors SaveStacktraces
    /// ALL, SOME, NONE.
    /// </summary>
    public enum StackTraceConfiguration
    {
        /// <summary>
        /// All stack traces are sent to TeamServer
        /// </summary>
        All = 0,
        /// <summary>
        /// Vulnerabilties are always reported with a stacktrace. Other node types are sent with a probability of 20%.
        /// </summary>
        Some = 1,
        /// <summary>
        /// No stack traces reported to TeamServer.
        /// </summary>
        None = 2,
    }
}
