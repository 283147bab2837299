/*
 * Wraps a command-injection protect rule so that each command check is timed and reported to a
 * performance tracker under the rule's id, but only when both the protect feature and the
 * performance-metrics feature flag are on. The factory holds the tracker and configuration so
 * callers can wrap any rule. The wrapper forwards Id, Mode and Configure unchanged and decides
 * once, at construction, whether to time.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Telemetry.Performance;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    public class WrappedCmdInjectionProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedCmdInjectionProtectRuleFactory(IPerformanceTracker performanceTracker, IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }

        public ICmdInjectionProtectRule Create(ICmdInjectionProtectRule protectRule)
        {
            return new WrappedCmdInjectionProtectRule(_performanceTracker, _config, protectRule);
        }
    }

    public class WrappedCmdInjectionProtectRule : ICmdInjectionProtectRule
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly ICmdInjectionProtectRule _protectRule;
        private readonly bool _performanceTimingsEnabled;

        public string Id { get => _protectRule.Id; }
        public ProtectionMode Mode { get => _protectRule.Mode; }

        public void Configure() 
        {
            _protectRule.Configure();
        }

        public WrappedCmdInjectionProtectRule(IPerformanceTracker performanceTracker, IConfiguration config, ICmdInjectionProtectRule protectRule)
        {
            _performanceTracker = performanceTracker;
            _protectRule = protectRule;
            // Both settings are read only here, so later configuration changes do not affect an
            // existing wrapper.
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") && config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            if (_performanceTimingsEnabled)
            {
                // Registers the rule's id with the tracker before any TrackSink call reports under
                // it.
                _performanceTracker.SetupSinkMetric(protectRule.Id);
            }
        }

        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // With timings off, the inner rule runs with no stopwatch cost.
            if (!_performanceTimingsEnabled)
            {
                _protectRule.OnCommandExecuted(fileName, arguments, stack);
                return;
            }

            var timer = Stopwatch.StartNew();
            _protectRule.OnCommandExecuted(fileName, arguments, stack);
            timer.Stop();
            // If the inner rule throws, this line is skipped and no timing is recorded for that
            // call.
            _performanceTracker.TrackSink(_protectRule.Id, timer.Elapsed.TotalMilliseconds);
        }
    }
}
