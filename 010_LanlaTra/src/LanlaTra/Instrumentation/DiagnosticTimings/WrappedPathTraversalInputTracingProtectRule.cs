/*
 * Decorates a path traversal input tracing rule with sink timing when both protect.enable and the
 * performance metrics flag are on. In that case the constructor registers a sink metric under the
 * rule's Id, and OnFileOpened is timed with a stopwatch and reported in milliseconds.
 * OnResolvedPath, Id, Mode and Configure pass through untimed.
 */
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedPathTraversalInputTracingProtectRule : IPathTraversalInputTracingProtectRule, IConfigurableProtectRule
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly IPathTraversalInputTracingProtectRule _rule;
        private readonly bool _performanceTimingsEnabled;

        public string Id => _rule.Id;
        public ProtectionMode Mode => _rule.Mode;
        public void Configure()
        {
            _rule.Configure();
        }

        public WrappedPathTraversalInputTracingProtectRule(IPerformanceTracker performanceTracker, IConfiguration config, IPathTraversalInputTracingProtectRule rule)
        {
            _performanceTracker = performanceTracker;
            _rule = rule;
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") && config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            if (_performanceTimingsEnabled)
            {
                _performanceTracker.SetupSinkMetric(rule.Id);
            }
        }

        public void OnFileOpened(string filePath, string trimmedPath)
        {
            // With timing off, the call is forwarded directly, skipping both the stopwatch and the
            // tracker.
            if (!_performanceTimingsEnabled)
            {
                _rule.OnFileOpened(filePath, trimmedPath);
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            _rule.OnFileOpened(filePath, trimmedPath);
            stopwatch.Stop();
            // Only a call that returns normally is reported; an exception from the rule skips
            // TrackSink.
            _performanceTracker.TrackSink(_rule.Id, stopwatch.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// This call is not timed, so time spent here never appears in the rule's sink metric.
        /// </summary>
        public void OnResolvedPath(string filePath, string resolvedPath)
        {
            _rule.OnResolvedPath(filePath, resolvedPath);
        }
    }
}
