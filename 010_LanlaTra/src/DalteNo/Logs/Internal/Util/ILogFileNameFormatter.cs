using System;

namespace DalteNo.Logs.Internal.Util
{
    /// <summary>
    /// Builds the names of the agent's log files and of their archives.
    /// </summary>
    public interface ILogFileNameFormatter
    {
        string FormatLogFile(LoggingType logType, string logSource, DateTimeOffset startUpTime, bool appendExtension = true);

        string FormatArchiveFile(LoggingType logType, string logSource, DateTimeOffset startUpTime, int maxArchiveCount, bool appendExtension = true);
    }
}
