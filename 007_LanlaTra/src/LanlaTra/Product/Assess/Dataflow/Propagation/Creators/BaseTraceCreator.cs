using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using System;
using System.Linq;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Base for creators that need thread data, snapshots and the live stack-trace setting. It
    /// subscribes to configuration changes, so Dispose must be called to unsubscribe and let the
    /// instance be collected.
    /// </summary>
    public abstract class BaseTraceCreator : ITraceCreator, IDisposable
    {      
        protected bool ShouldCaptureStackTraces;
        private readonly IConfiguration _config;

        protected BaseTraceCreator(DataFlowRule rule, IThreadDataContainer threadDataContainer, IConfiguration config, ISnapshotCreator snapshotCreator)
        {
            Rule = rule;
            ThreadDataContainer = threadDataContainer;
            SnapshotCreator = snapshotCreator;
            _config = config;
            // The handler is attached before the initial read, so a change that arrives during
            // construction still updates the flag.
            _config.ConfigChanged += OnConfigChanged;
            // Stack traces are captured for any setting other than None.
            ShouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
        }

        /// <summary>
        /// Creates a new trace to prepare for the adding a propagation event.
        /// </summary>
        /// <param name="context">The DataFlow context.</param>
        /// <param name="tracking">The trace tracking info to pass to the trace builder.</param>
        /// <param name="target">The target to pass to the trace builder.</param>
        /// <returns>A trace update plan with the new trace.</returns>
        public abstract TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target);

        public IThreadDataContainer ThreadDataContainer { get; }

        public LanlaTra.Instrumentation.Policy.DataFlowRule Rule { get; }

        public ISnapshotCreator SnapshotCreator { get; }

        /// <summary>
        /// Only changes to the stack-trace key refresh the flag. Other configuration changes are
        /// ignored.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                ShouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            }
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
