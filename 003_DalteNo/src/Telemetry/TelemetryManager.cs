/*
 * Holds the process-wide collector and creates clients. Each client gets a delegate that returns
 * the current Collector rather than the collector itself.
 */
namespace DalteNo.Telemetry
{
	public static class TelemetryManager
	{
		public static ITelemetryCollector Collector { get; private set; } = new TelemetryCollector();

		public static ITelemetryClient CreateFor(string className)
		{
			return new TelemetryClient(() => Collector, className);
		}

		public static void Configure(ITelemetryCollector collector)
		{
			Collector = collector;
		}
	}
}
