/*
 * Base for trace creators that keep a stack-trace capture flag in step with live configuration.
 * The constructor stores the rule, thread data and snapshot creator, reads the flag once and
 * subscribes to config changes. The handler rereads the flag only when the changed keys include
 * the stack-trace key, and Dispose unsubscribes. Subclasses supply Create.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Model.EventCapture;
using System;
using System.Linq;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public abstract class BaseTraceCreator : ITraceCreator, IDisposable
    {
        /// <summary>
        /// True whenever the stack-trace setting is anything other than None; it is written by both
        /// the constructor and the change handler.
        /// </summary>
        protected bool ShouldCaptureStackTraces;

        private readonly IConfiguration _config;

        public IThreadDataContainer ThreadDataContainer { get; }

        public DataFlowRule Rule { get; }

        public ISnapshotCreator SnapshotCreator { get; }

        protected BaseTraceCreator(
            DataFlowRule rule,
            IThreadDataContainer threadDataContainer,
            IConfiguration config,
            ISnapshotCreator snapshotCreator)
        {
            Rule = rule;
            ThreadDataContainer = threadDataContainer;
            _config = config;
            _config.ConfigChanged += this.OnConfigChanged;
            SnapshotCreator = snapshotCreator;
            ShouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                ShouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            }
        }

        public abstract TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target);

        public void Dispose()
        {
            // Detaching the handler stops the configuration object from holding a reference to
            // this creator and calling into it after disposal.
            _config.ConfigChanged -= this.OnConfigChanged;
        }
    }
}
