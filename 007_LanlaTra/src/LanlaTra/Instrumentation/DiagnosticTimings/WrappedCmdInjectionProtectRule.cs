/*
 * Wraps a command-injection protect rule. When protect and the performance metrics flag are both
 * enabled, it times each OnCommandExecuted call and reports the milliseconds to the performance
 * tracker under the rule's id. Id, Mode and Configure pass straight to the inner rule.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedCmdInjectionProtectRule : ICmdInjectionProtectRule, IConfigurableProtectRule
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly ICmdInjectionProtectRule _protectRule;
        private readonly bool _performanceTimingsEnabled;

        public string Id => _protectRule.Id;
        public ProtectionMode Mode => _protectRule.Mode;

        public void Configure()
        {
            _protectRule.Configure();
        }

        public WrappedCmdInjectionProtectRule(
            IPerformanceTracker performanceTracker,
            IConfiguration config,
            ICmdInjectionProtectRule protectRule)
        {
            _performanceTracker = performanceTracker;
            _protectRule = protectRule;
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") &&
                config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            // The sink metric for this rule id is registered once, at construction, before any
            // TrackSink call uses that id.
            if (_performanceTimingsEnabled)
            {
                _performanceTracker.SetupSinkMetric(protectRule.Id);
            }
        }

        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // With timings off, the call goes straight through with no stopwatch or tracker work.
            if (!_performanceTimingsEnabled)
            {
                _protectRule.OnCommandExecuted(fileName, arguments, stack);
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            _protectRule.OnCommandExecuted(fileName, arguments, stack);
            stopwatch.Stop();
            var ts = stopwatch.Elapsed;
            // Only a call that returns is reported; if the inner rule throws, the exception
            // propagates and no time is tracked.
            _performanceTracker.TrackSink(_protectRule.Id, ts.TotalMilliseconds);
        }
    }
}
