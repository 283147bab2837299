/*
 * Records where a telemetry event came from: a stack trace plus the calling type, member and
 * source line.
 */
using System.Diagnostics;

namespace DalteNo.Telemetry.Models
{
    public class TelemetryContext
    {
        public StackTrace StackTrace { get; set; }

        public string CallerType { get; set; }

        public string CallerMember { get; set; }

        public int CallerLine { get; set; }
    }
}
