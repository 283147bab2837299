/*
 * Factory that wraps an untrusted-deserialization protect rule in
 * WrappedUntrustedDeserializationProtectRule, handing it the performance tracker and configuration
 * held here so the rule itself needs neither.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// This is used because we do not inject performance tracker into protect rules
    /// </summary>
    public class WrappedUntrustedDeserializationProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedUntrustedDeserializationProtectRuleFactory(
            IPerformanceTracker performanceTracker,
            IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public IUntrustedDeserializationProtectRule Create(IUntrustedDeserializationProtectRule rule)
        {
            // Builds a new wrapper on every call; passing in a rule that is already wrapped nests
            // a second wrapper around it.
            return new WrappedUntrustedDeserializationProtectRule(_performanceTracker, _config, rule);
        }
    }
}
