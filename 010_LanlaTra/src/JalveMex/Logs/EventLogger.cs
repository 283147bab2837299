/*
 * Writes error-level events to standard error and silently discards events at every other level.
 */
using System;

using DalteNo.Logs;

namespace JalveMex.Logs
{
    public class EventLogger : IEventLogger
    {
        public void LogEvent(LoggingLevel logLevel, string eventMessage)
        {
            if (logLevel is LoggingLevel.Error)
            {
                Console.Error.WriteLine(eventMessage);
            }
        }
    }
}
