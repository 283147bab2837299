/*
 * Holds the tracker and configuration so a caller can wrap any command-injection rule by passing
 * only the rule. Each Create call builds a new wrapper, which reads the flags again and may
 * register a sink metric for the rule's id.
 */
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedCmdInjectionProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedCmdInjectionProtectRuleFactory(
            IPerformanceTracker performanceTracker,
            IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public ICmdInjectionProtectRule Create(
            ICmdInjectionProtectRule protectRule)
        {
            return new WrappedCmdInjectionProtectRule(_performanceTracker, _config, protectRule);
        }
    }
}
