/*
 * Wraps an existing untrusted-deserialization protect rule in a
 * WrappedUntrustedDeserializationProtectRule that uses this factory's performance tracker and
 * configuration.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedUntrustedDeserializationProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedUntrustedDeserializationProtectRuleFactory(IPerformanceTracker performanceTracker, IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public IUntrustedDeserializationProtectRule Create(IUntrustedDeserializationProtectRule rule)
        {
            // Each call builds a new wrapper, and every wrapper receives the same tracker and
            // configuration instances.
            return new WrappedUntrustedDeserializationProtectRule(_performanceTracker, _config, rule);
        }
    }
}
