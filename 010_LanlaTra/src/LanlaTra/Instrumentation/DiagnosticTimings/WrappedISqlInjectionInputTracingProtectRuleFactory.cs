/*
 * Builds a timing decorator around a given SQL injection rule, handing over the stored tracker and
 * configuration so the wrapper decides for itself whether to time. Create returns a new wrapper
 * even when timing turns out to be disabled.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedISqlInjectionInputTracingProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedISqlInjectionInputTracingProtectRuleFactory(IPerformanceTracker performanceTracker, IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }
    
        public ISqlInjectionInputTracingProtectRule Create(ISqlInjectionInputTracingProtectRule rule)
        {
            return new WrappedISqlInjectionInputTracingProtectRule(_performanceTracker, _config, rule);
        }
    }
}
