/*
 * One telemetry event: its timestamp, its message text and its caller context.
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
