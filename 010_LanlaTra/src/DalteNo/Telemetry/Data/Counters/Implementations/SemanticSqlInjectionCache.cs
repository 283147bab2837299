/*
 * Declares Hits and Misses counters, which differ only in the metric name each reports.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public static class SemanticSqlInjectionCache
	{
		public class Hits : IntMetricCounter
		{
			public override string Name => "Protect.SemanticSqlInjection.Cache.Hits";
		}

		public class Misses : IntMetricCounter
		{
			public override string Name => "Protect.SemanticSqlInjection.Cache.Misses";
		}
	}
}
