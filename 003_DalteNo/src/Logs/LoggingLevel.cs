namespace DalteNo.Logs
{
    /// <summary>Definition of log levels across .NET agents.</summary>
    public enum LoggingLevel
    {
        /// <summary>
        /// The values 0 to 5 line up with the TeamServerMessages LogLevel values, which makes
        /// numeric mapping between the two direct.
        /// </summary>
        LoggingDisabled = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Verbose = 5
    }
}
