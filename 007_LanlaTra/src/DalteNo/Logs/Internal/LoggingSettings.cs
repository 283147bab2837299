using System;
using DalteNo.Logs.Internal.Util;
using JetBrains.Annotations;

namespace DalteNo.Logs.Internal
{
    /// <summary>
    ///     Configuration settings for the logger.
    /// </summary>
#pragma warning disable RS0016 // Add public types and members to the declared API
    [PublicAPI]
    public record LoggingSettings(
        LoggingType LogType,
        string LogSource,
        string LogLevel,
        string LogDirectory,
        bool ConsoleEnabled,
        DateTimeOffset StartupTime,
        int FileRollSizeMb,
        int ArchivedFileCount,
        ILogFileNameFormatter LogFileNameFormatter,
        bool LogCurrentCulture,
        bool TestingLogBufferEnabled);
#pragma warning restore RS0016 // Add public types and members to the declared API
}
