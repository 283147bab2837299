/*
 * Decorates a SQL injection input tracing rule with sink timing. Timing is on only when both
 * protect.enable and the performance metrics feature flag are true. In that case the constructor
 * registers a sink metric under the rule's Id, and each OnDatabaseQueryIssued call is measured
 * with a stopwatch and reported to the performance tracker in milliseconds. Id, Mode and Configure
 * pass straight through to the inner rule.
 */
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedISqlInjectionInputTracingProtectRule : ISqlInjectionInputTracingProtectRule, IConfigurableProtectRule, ISemanticSqlRulesProcessor
    {
        private readonly IPerformanceTracker _performanceTracker;
        private readonly ISqlInjectionInputTracingProtectRule _rule;
        private readonly bool _performanceTimingsEnabled;

        public string Id => _rule.Id;
        public ProtectionMode Mode => _rule.Mode;
        public void Configure()
        {
            _rule.Configure();
        }

        public WrappedISqlInjectionInputTracingProtectRule(IPerformanceTracker performanceTracker, IConfiguration config, ISqlInjectionInputTracingProtectRule rule)
        {
            _performanceTracker = performanceTracker;
            _rule = rule;
            // The flags are read once at construction, so later configuration changes do not
            // switch timing on or off for this instance.
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") && config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            if (_performanceTimingsEnabled)
            {
                _performanceTracker.SetupSinkMetric(rule.Id);
            }
        }

        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            // With timing off, the rule is called without creating a stopwatch or touching the
            // tracker.
            if (!_performanceTimingsEnabled)
            {
                _rule.OnDatabaseQueryIssued(type, query);
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            _rule.OnDatabaseQueryIssued(type, query);
            stopwatch.Stop();
            // Only the inner call's duration is reported, because the stopwatch is stopped before
            // TrackSink. If the inner call throws, nothing is reported.
            _performanceTracker.TrackSink(_rule.Id, stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
