using System;
using System.Diagnostics;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Logs
{
    /// <summary>
    /// Writes agent events to the Windows Application log under the source TelrarioSvc.
    /// </summary>
    public class EventLogger : IEventLogger
    {
        public void LogEvent(LoggingLevel logLevel, string eventMessage)
        {
            EventLogEntryType eventType;
            // Verbose, Debug, Info and any unlisted level map to Information; only Warning and
            // Error keep their own type.
            switch (logLevel)
            {
                case LoggingLevel.Verbose:
                    eventType = EventLogEntryType.Information;
                    break;
                case LoggingLevel.Debug:
                case LoggingLevel.Info:
                    eventType = EventLogEntryType.Information;
                    break;
                case LoggingLevel.Warning:
                    eventType = EventLogEntryType.Warning;
                    break;
                case LoggingLevel.Error:
                    eventType = EventLogEntryType.Error;
                    break;
                default:
                    eventType = EventLogEntryType.Information;
                    break;
            }

            try
            {
                // Checking or creating a source usually needs admin rights; on failure the write
                // below is still attempted.
                if (!EventLog.SourceExists("TelrarioSvc"))
                {
                    EventLog.CreateEventSource("TelrarioSvc", "Application");
                }
            }
            catch (Exception)
            {
                // do nothing as Event Viewer is best-effort when it comes to nuget release for debugging 
            }

            try
            {
                // Failures are ignored, so an event can be lost without notice.
                EventLog.WriteEntry("TelrarioSvc", eventMessage, eventType);
            }
            catch(Exception)
            {
                // do nothing as Event Viewer is best-effort when it comes to nuget release for debugging 
            }
        }
    }
}
