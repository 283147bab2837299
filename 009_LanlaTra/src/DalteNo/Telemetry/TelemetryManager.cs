/*
 * Holds the process-wide collector and hands out telemetry clients. Each client gets a delegate
 * that reads the current collector, not a fixed instance.
 */
using DalteNo.Telemetry.Clients;
namespace DalteNo.Telemetry
{
	public static class TelemetryManager
	{
		public static ITelemetryClient CreateFor(string className) => new TelemetryClient(() => Collector, className);

		/// <summary>
		/// The default collector stays in use until Configure replaces it.
		/// </summary>
		static ITelemetryCollector _collector = new TelemetryCollector();

		public static ITelemetryCollector Collector
		{
			get => _collector;
			private set => _collector = value;
		}

		public static void Configure(ITelemetryCollector collector) => Collector = collector;
	}
}
