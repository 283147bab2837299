/*
 * Writes each telemetry event as an info log line of the form Type.Member(line N): message. The
 * event's Context must be non-null.
 */
using DalteNo.Logs;
using DalteNo.Telemetry.Models;
using NLog;

namespace DalteNo.Telemetry
{
	public class TelemetryCollector : ITelemetryCollector
	{

		public void EmitEvent(TelemetryEvent telemetryEvent)
		{
			Logging.LogInfo(() =>
				$"{telemetryEvent.Context.CallerType}.{telemetryEvent.Context.CallerMember}(line {telemetryEvent.Context.CallerLine}): {telemetryEvent.Message}");
		}
	}
}
