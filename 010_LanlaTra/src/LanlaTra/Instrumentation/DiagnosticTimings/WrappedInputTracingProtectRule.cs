/*
 * Decorates input tracing protect rules so that input evaluation is timed as a source metric. The
 * base wrapper forwards Id, Mode, both thresholds, Configure, ConfigureSearchers and
 * AppliesToInputType to the inner rule. It times only EvaluateInput, and reports the value's
 * length together with the elapsed milliseconds. Two subclasses keep an extra capability a rule
 * may have, handling attack vectors or probe analysis. Each does so by holding a reference typed
 * as that interface and forwarding those calls untimed.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        private readonly IInputTracingProtectRule _inputTracingProtectRule;
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IStopwatchWrapFactory _stopwatchWrapFactory;
        private readonly bool _performanceTimingsEnabled;

        public WrappedInputTracingProtectRule(IInputTracingProtectRule inputTracingProtectRule,
            IConfiguration config,
            IPerformanceTracker performanceTracker,
            IStopwatchWrapFactory stopwatchWrapFactory)
        {
            _inputTracingProtectRule = inputTracingProtectRule;
            _performanceTracker = performanceTracker;
            _stopwatchWrapFactory = stopwatchWrapFactory;
            // Timing is decided per instance from the same two configuration flags the other
            // wrappers use. When it is enabled, a source metric keyed by the inner rule's Id is
            // registered here, so the metric exists before the first TrackSource call.
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") && config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            if (_performanceTimingsEnabled)
            {
                _performanceTracker.SetupSourceMetric(_inputTracingProtectRule.Id);
            }
        }

        public string Id => _inputTracingProtectRule.Id;
        public ProtectionMode Mode => _inputTracingProtectRule.Mode;
        public int DefiniteAttackThreshold => _inputTracingProtectRule.DefiniteAttackThreshold;
        public int WorthWatchingThreshold => _inputTracingProtectRule.WorthWatchingThreshold;

        public void Configure()
        {
            _inputTracingProtectRule.Configure();
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _inputTracingProtectRule.ConfigureSearchers(searcherSettings);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            return _inputTracingProtectRule.AppliesToInputType(inputType);
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // With timing off, the call goes straight to the inner rule, with no stopwatch and no
            // tracker call.
            if (!_performanceTimingsEnabled)
            {
                return _inputTracingProtectRule.EvaluateInput(inputType, inputName, value, traits);
            }
            
            // The stopwatch comes from the injected factory rather than from Stopwatch directly,
            // which lets the time source be substituted through that factory.
            var stopwatch = _stopwatchWrapFactory.StartNew();            
            var ret = _inputTracingProtectRule.EvaluateInput(inputType, inputName, value, traits);
            stopwatch.Stop();
            // A null value is recorded as length 0. For example, a 12-character value whose
            // evaluation takes 0.4 ms is tracked as (Id, 12, 0.4). If EvaluateInput throws, no
            // measurement is recorded.
            _performanceTracker.TrackSource(_inputTracingProtectRule.Id, value?.Length ?? 0, stopwatch.Elapsed.TotalMilliseconds);
            return ret;
        }
    }

    /// <summary>
    /// Used when the inner rule also handles attack vectors. Only EvaluateInput, inherited from the
    /// base, is timed; HandleAttackVector is forwarded without measurement.
    /// </summary>
    public class WrappedInputTracingHandleAttackVectorProtectRule : WrappedInputTracingProtectRule, IHandleAttackVectorProtectRule
    {
        private readonly IHandleAttackVectorProtectRule _handleAttackVectorProtectRule;

        public WrappedInputTracingHandleAttackVectorProtectRule(IInputTracingProtectRule inputTracingProtectRule, 
            IHandleAttackVectorProtectRule handleAttackVectorProtectRule, 
            IConfiguration config, 
            IPerformanceTracker performanceTracker, 
            IStopwatchWrapFactory stopwatchWrapFactory) 
            : base(inputTracingProtectRule, config, performanceTracker, stopwatchWrapFactory)
        {
            _handleAttackVectorProtectRule = handleAttackVectorProtectRule;
        }

        /// <summary>
        /// The call goes to the attack-vector reference, not to the base wrapper's inner rule, so
        /// the two references must belong to the rule being wrapped.
        /// </summary>
        public void HandleAttackVector(UserInputType userInputType, string name, string value, InputEvaluation eval)
        {
            _handleAttackVectorProtectRule.HandleAttackVector(userInputType, name, value, eval);
        }
    }
    
    /// <summary>
    /// Used when the inner rule also performs probe analysis. Only EvaluateInput is timed, and
    /// probe evaluations add nothing to the source metric.
    /// </summary>
    public class WrappedInputTracingProbeAnalysisProtectRule : WrappedInputTracingProtectRule, IProbeAnalysisProtectRule
    {
        private readonly IProbeAnalysisProtectRule _probeAnalysisProtect;

        public WrappedInputTracingProbeAnalysisProtectRule(IInputTracingProtectRule inputTracingProtectRule,
            IProbeAnalysisProtectRule probeAnalysisProtect,
            IConfiguration config, 
            IPerformanceTracker performanceTracker, 
            IStopwatchWrapFactory stopwatchWrapFactory) 
            : base(inputTracingProtectRule, config, performanceTracker, stopwatchWrapFactory)
        {
            _probeAnalysisProtect = probeAnalysisProtect;
        }

        /// <summary>
        /// The result comes entirely from the probe analysis reference and is returned unchanged.
        /// </summary>
        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, 
            HttpRequestDTM request, 
            string contentType,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            return _probeAnalysisProtect.ProbeAnalysisEvaluation(input, request, contentType, stack);
        }
        
    }
}
