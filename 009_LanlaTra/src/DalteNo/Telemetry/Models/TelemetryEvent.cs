/*
 * One telemetry record: when it happened, its message, and the calling context.
 */
using System;

namespace DalteNo.Telemetry.Models
{
    public class TelemetryEvent
    {
        public DateTimeOffset Timestamp { get; set; }

        public string Message { get; set; }

        public TelemetryContext Context { get; set; }
    }
}
