using System;
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Base of the timing decorators that time every hook of a rule under one sink metric Id.
    /// </summary>
    public abstract class WrappedSinkProtectRule<TRule> : IConfigurableProtectRule where TRule : IConfigurableProtectRule
    {
        private readonly IPerformanceTracker _performanceTracker;
        protected readonly TRule _rule;
        private readonly bool _performanceTimingsEnabled;

        public string Id => _rule.Id;
        public ProtectionMode Mode => _rule.Mode;
        public void Configure()
        {
            _rule.Configure();
        }

        protected WrappedSinkProtectRule(IPerformanceTracker performanceTracker, IConfiguration config, TRule rule)
        {
            _performanceTracker = performanceTracker;
            _rule = rule;
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") && config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            if (_performanceTimingsEnabled)
            {
                _performanceTracker.SetupSinkMetric(rule.Id);
            }
        }

        protected void Track(Action hook)
        {
            if (!_performanceTimingsEnabled)
            {
                hook();
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            hook();
            stopwatch.Stop();
            _performanceTracker.TrackSink(_rule.Id, stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
