using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    /// <summary>
    /// Abstract class used by the most abstract bases of trace creators.
    /// </summary>
    public abstract class BaseTraceCreator : ITraceCreator, IDisposable
    {
        /// <summary>
        /// ThreadDataContainer.
        /// </summary>
        public IThreadDataContainer ThreadDataContainer { get; }

        /// <inheritdoc />
        public DataflowRule Rule { get; }

        /// <inheritdoc />
        public ISnapshotCreator SnapshotCreator { get; }

        /// <summary>
        /// Controls whether or not to capture stack traces, some configs will disable them;
        /// </summary>
        protected bool ShouldCaptureStackTraces;
        private readonly IConfiguration _config;

        /// <summary>
        /// Abstract base class for all trace creators.
        /// </summary>
        /// <param name="rule">Associated rule.</param>
        /// <param name="threadDataContainer">Thread data.</param>
        /// <param name="config">Configuration.</param>
        /// <param name="snapshotCreator">Object snapshot creator.</param>
        protected BaseTraceCreator(
            DataflowRule rule,
            IThreadDataContainer threadDataContainer,
            IConfiguration config,
            ISnapshotCreator snapshotCreator)
        {
            // Every creator subscribes to config changes here, so each instance must be disposed
            // to release the handler.
            ThreadDataContainer = threadDataContainer;
            Rule = rule;
            _config = config;
            SnapshotCreator = snapshotCreator;
            // this guy listens for changes in the config to turn off stack traces.
            _config.ConfigChanged += OnConfigChanged;
            // Stack traces are captured for any setting except None, and the flag starts from the
            // value current at construction.
            ShouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
        }

        /// <summary>
        /// This runs on whichever thread raises the event. It re-reads the value only when
        /// "assess.stacktraces" is among the changed keys.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                ShouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            }
        }

        /// <inheritdoc />
        public abstract TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target);

        /// <inheritdoc />
        public void Dispose()
        {
            // The config's event holds a reference to this creator. Unsubscribing stops further
            // callbacks and lets the creator be collected.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
