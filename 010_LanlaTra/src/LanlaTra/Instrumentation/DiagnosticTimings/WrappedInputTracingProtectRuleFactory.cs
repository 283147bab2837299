/*
 * Chooses how to wrap an input tracing rule for timing. When either configuration flag is off,
 * Create returns the rule itself. Otherwise it picks the most specific wrapper for the interfaces
 * the rule implements, so callers that later cast the result to IHandleAttackVectorProtectRule or
 * IProbeAnalysisProtectRule still succeed.
 */
using DalteNo.Configurations;
using DalteNo.Wrappers;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedInputTracingProtectRuleFactory : IWrappedInputTracingProtectRuleFactory
    {
        private readonly IConfiguration _config;
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IStopwatchWrapFactory _stopwatchWrapFactory;
        private readonly bool _performanceTimingsEnabled;

        public WrappedInputTracingProtectRuleFactory(IConfiguration config,
            IPerformanceTracker performanceTracker,
            IStopwatchWrapFactory stopwatchWrapFactory)
        {
            _config = config;
            _performanceTracker = performanceTracker;
            _stopwatchWrapFactory = stopwatchWrapFactory;
            // Each wrapper recomputes these same flags itself; the factory uses them only to skip
            // wrapping altogether.
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") && config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        public IInputTracingProtectRule Create(IInputTracingProtectRule inputTracingProtectRule)
        {
            if (!_performanceTimingsEnabled)
            {
                return inputTracingProtectRule;
            }

            // Attack-vector handling is checked first. A rule implementing both optional
            // interfaces therefore gets the attack-vector wrapper, which does not expose
            // IProbeAnalysisProtectRule.
            var ruleAnalysis = inputTracingProtectRule as IHandleAttackVectorProtectRule;
            if (ruleAnalysis != null)
            {
                return new WrappedInputTracingHandleAttackVectorProtectRule(inputTracingProtectRule, ruleAnalysis, _config, _performanceTracker, _stopwatchWrapFactory); 
            }

            var probeAnalysisProtect = inputTracingProtectRule as IProbeAnalysisProtectRule;
            if (probeAnalysisProtect != null)
            {
                return new WrappedInputTracingProbeAnalysisProtectRule(inputTracingProtectRule, probeAnalysisProtect, _config, _performanceTracker, _stopwatchWrapFactory); 
            }

            // Rules with neither optional interface get the base wrapper, which exposes only the
            // input tracing and configurable interfaces.
            return new WrappedInputTracingProtectRule(inputTracingProtectRule, _config, _performanceTracker, _stopwatchWrapFactory);
        }
    }
}
