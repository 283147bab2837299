/*
 * Wraps SQL injection input-tracing rules, handing each wrapper the stored performance tracker and
 * configuration, and returns it typed as the rule interface so it can stand in for the rule.
 */
using DalteNo.Configurations;
using LanlaTra.Framework.Manager;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Telemetry.Performance;
using LanlaTra.Telemetry.Performance.Attack;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedISqlInjectionInputTracingProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedISqlInjectionInputTracingProtectRuleFactory(
            IPerformanceTracker performanceTracker,
            IConfiguration config
        )
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public ISqlInjectionInputTracingProtectRule Create(ISqlInjectionInputTracingProtectRule rule)
        {
            // Each call builds a new wrapper, even for a rule already wrapped, and the factory
            // keeps no reference to it.
            return new WrappedISqlInjectionInputTracingProtectRule(_performanceTracker, _config, rule);
        }
    }
}
