/*
 * Pairs two integer counters for hits and misses of the semantic SQL injection cache, each nested
 * class fixing its reported name at construction.
 */
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    public static class SemanticSqlInjectionCache
    {
        public class Hits : IntMetricCounter
        {
            public override string Name { get; } = "Assess.SemanticSqlInjection.Cache.Hits";
        }
        
        public class Misses : IntMetricCounter
        {
            public override string Name { get; } = "Assess.SemanticSqlInjection.Cache.Misses";
        }
    }
}
