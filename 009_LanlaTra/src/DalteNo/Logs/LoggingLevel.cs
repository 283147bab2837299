/*
 * Levels grow in verbosity, from LoggingDisabled at 0 to Verbose at 5.
 */
namespace DalteNo.Logs
{
    public enum LoggingLevel
    {
        LoggingDisabled,
        Error,
        Warning,
        Info,
        Debug,
        Verbose
    }
}
