/*
 * Positional record holding one log event's logger name, level, message and exception as strings.
 */
using System;

namespace DalteNo.Logs.Internal
{
    public record ExportedLogEventMessage(
        string LoggerName,
        string Level,
        string Message,
        string Exception)
    {
    }
}
