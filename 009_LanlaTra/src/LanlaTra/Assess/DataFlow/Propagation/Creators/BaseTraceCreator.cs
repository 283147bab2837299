using DalteNo.Policy;
using LanlaTra.Sensors.Model;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using System;
using LanlaTra.Assess.DataFlow.TagCommands;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Abstract base class for Trace Creator types.
    /// </summary>
    public abstract class BaseTraceCreator : ITraceCreator
    {
        private readonly IConfiguration config;
        private readonly IAssessContext assessContext;
        private readonly DataFlowRule ruleInfo;
        private readonly ISnapshotCreator snapshotCreator;
        /// <summary>
        /// Public and mutable so the config handler can flip it after construction; it is written
        /// from the change event while creators may be reading it.
        /// </summary>
        public bool _shouldCaptureStackTraces;

        /// <summary>
        /// Returns the assess context stored in this class.
        /// </summary>
        public IAssessContext AssessContext
        {
            get
            {
                return this.assessContext;
            }
        }

        /// <summary>
        /// Returns the data flow rule embedded in this class.
        /// </summary>
        public DataFlowRule Rule
        {
            get
            {
                return this.ruleInfo;
            }
        }

        /// <summary>
        /// Returns the snapshot creator stored within this class.
        /// </summary>
        public ISnapshotCreator SnapshotCreator
        {
            get
            {
                return this.snapshotCreator;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">the rule that spawned the creation of this object</param>
        /// <param name="assessContext">the Assess Context to store here</param>
        /// <param name="config">reference to the configuration</param>
        /// <param name="snapshotCreator">any snapshotter that might be in play</param>
        protected BaseTraceCreator(DataFlowRule rule, IAssessContext assessContext, IConfiguration config, ISnapshotCreator snapshotCreator)
        {
            this.assessContext = assessContext;
            this.ruleInfo = rule;
            this.config = config;
            this.snapshotCreator = snapshotCreator;
            // Any stack-trace setting other than None turns capture on.
            this._shouldCaptureStackTraces = this.config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            // The handler keeps this creator reachable from the config for as long as the config
            // lives, since it is never unsubscribed.
            this.config.ConfigChanged += this.OnConfigChanged;
        }

        /// <summary>
        /// Will create a trace instance from the context object
        /// </summary>
        /// <param name="context">the context data</param>
        /// <param name="tracking">the tracking information for the incoming data</param>
        /// <param name="target">the target of the incoming data</param>
        /// <returns>a trace update plan to apply asynchronously</returns>
        public abstract TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target);

        /// <summary>
        /// If the configuration changes, adjust our internal state
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs args)
        {
            // Re-reads only when the assess.stacktraces key changed; other config changes leave
            // the flag as it was.
            if (args.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                this._shouldCaptureStackTraces = this.config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            }
        }
    }
}
