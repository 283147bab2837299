/*
 * Writes each telemetry event as one info log line in the form "Type.Member(line N): message".
 */
using DalteNo.Logs;
using DalteNo.Logs.Extensions;
using DalteNo.Telemetry.Models;
using NLog;

namespace DalteNo.Telemetry
{
    public class TelemetryCollector : ITelemetryCollector
    {
        public void EmitEvent(TelemetryEvent telemetryEvent)
        {
            // The text is built inside a lambda, so formatting is left to the logger. Context must
            // be set, or reading it throws once the lambda runs.
            Logging.LogInfo(
                () => string.Format(
                    "{0}.{1}(line {2}): {3}",
                    telemetryEvent.Context.CallerType,
                    telemetryEvent.Context.CallerMember,
                    telemetryEvent.Context.CallerLine,
                    telemetryEvent.Message));
        }
    }
}
