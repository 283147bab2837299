/*
 * Log verbosity from 0, disabled, up to 5, verbose; higher numbers mean more output.
 */
namespace DalteNo.Logs
{
    public enum LoggingLevel
    {
        LoggingDisabled = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Verbose = 5
    }
}
