/*
 * Provides a factory and a timing decorator for the semantic file security bypass rule. The
 * factory returns a new decorator on every Create call. The decorator reads protect.enable and the
 * performance metrics flag once, and registers a sink metric under the rule's Id when both are
 * true. It then times both OnFileOpened and OnCommandExecuted and reports each to that same sink
 * metric. Id, Mode and Configure are forwarded unchanged.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IConfiguration _config;

        public WrappedPathTraversalSemanticFileSecurityBypassProtectRuleFactory(IPerformanceTracker performanceTracker, IConfiguration config)
        {
            _performanceTracker = performanceTracker;
            _config = config;
        }
    
        /// <summary>
        /// The wrapper is created even when timing is off; in that case its methods simply forward
        /// to the given rule.
        /// </summary>
        public IPathTraversalSemanticFileSecurityBypassProtectRule Create(IPathTraversalSemanticFileSecurityBypassProtectRule rule)
        {
            return new WrappedPathTraversalSemanticFileSecurityBypassProtectRule(_performanceTracker, _config, rule);
        }
    }

    /// <summary>
    /// Both timed methods report under the same Id, so file-open and command-execution durations
    /// share one metric key and cannot be told apart by it.
    /// </summary>
    public class WrappedPathTraversalSemanticFileSecurityBypassProtectRule : IPathTraversalSemanticFileSecurityBypassProtectRule, IConfigurableProtectRule
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IPathTraversalSemanticFileSecurityBypassProtectRule _rule;
        private readonly bool _performanceTimingsEnabled;

        public string Id => _rule.Id;
        public DalteNo.TeamServerMessages.ProtectionMode Mode => _rule.Mode;
        public void Configure()
        {
            _rule.Configure();
        }

        public WrappedPathTraversalSemanticFileSecurityBypassProtectRule(IPerformanceTracker performanceTracker, IConfiguration config, IPathTraversalSemanticFileSecurityBypassProtectRule rule)
        {
            _performanceTracker = performanceTracker;
            _rule = rule;
            // This is evaluated once, and the decorator keeps the choice for its lifetime.
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") && config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            if (_performanceTimingsEnabled)
            {
                _performanceTracker.SetupSinkMetric(rule.Id);
            }
        }

        public void OnFileOpened(string filePath, string trimmedPath)
        {
            if (!_performanceTimingsEnabled)
            {
                _rule.OnFileOpened(filePath, trimmedPath);
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            _rule.OnFileOpened(filePath, trimmedPath);
            stopwatch.Stop();
            _performanceTracker.TrackSink(_rule.Id, stopwatch.Elapsed.TotalMilliseconds);
        }

        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // With timing off, the call is forwarded with no stopwatch, so the only overhead is
            // one flag check.
            if (!_performanceTimingsEnabled)
            {
                _rule.OnCommandExecuted(fileName, arguments, stack);
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            _rule.OnCommandExecuted(fileName, arguments, stack);
            stopwatch.Stop();
            // The stopwatch is stopped before reporting, which keeps the tracker's own time out of
            // the measurement. An exception from the rule skips the report.
            _performanceTracker.TrackSink(_rule.Id, stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
