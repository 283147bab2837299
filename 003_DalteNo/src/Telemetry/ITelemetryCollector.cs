/*
 * Sink for telemetry events, with the same event method as ITelemetryClient.
 */
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry
{
	public interface ITelemetryCollector
	{
		void EmitEvent(TelemetryEvent telemetryEvent);
	}
}
