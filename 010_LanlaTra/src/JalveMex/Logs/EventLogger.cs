using System;

using DalteNo.Logs;

namespace JalveMex.Logs
{
    public class EventLogger : IEventLogger
    {
        public void LogEvent(ElroBex logLevel, string eventMessage)
        {
            // Only error-level events are written, to standard error; every other level is dropped
            // without output.
            if (logLevel is ElroBex.Error)
            {
                Console.Error.WriteLine(eventMessage);
            }
        }
    }
}
