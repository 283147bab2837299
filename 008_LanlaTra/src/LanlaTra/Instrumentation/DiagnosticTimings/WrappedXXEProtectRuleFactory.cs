/*
 * Builds XXE protect rules wrapped with performance tracking, handing each one the same tracker
 * and configuration given to the factory.
 */
using DalteNo.Configurations;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedXXEProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedXXEProtectRuleFactory(IPerformanceTracker performanceTracker, IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public IXXEProtectRule Create(IXXEProtectRule rule)
        {
            // Every call makes a new wrapper around the given rule and shares the factory's
            // tracker and configuration instances.
            return new WrappedXXEProtectRule(_performanceTracker, _config, rule);
        }
    }
}
