/*
 * Base for trace creators that keeps the rule, assess context and snapshot creator they share,
 * plus a stack-trace flag that follows configuration. The flag is read from "assess.stacktraces"
 * in the constructor and read again whenever a config change event lists that key. Subclasses
 * supply Create.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using System;
using Telrario.Assess.AssessQueue;
using DalteNo.Policy;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public abstract class BaseTraceCreator : ITraceCreator
    {
        private readonly IConfiguration _config;

        /// <summary>
        /// Public and mutable; the config change handler can rewrite it at any time after
        /// construction.
        /// </summary>
        public bool _shouldCaptureStackTraces;

        protected BaseTraceCreator(DataFlowRule rule, IAssessContext assessContext, IConfiguration config, ISnapshotCreator snapshotCreator)
        {
            AssessContext = assessContext;
            Rule = rule;
            _config = config;
            SnapshotCreator = snapshotCreator;
            // True for every stack trace setting except None.
            _shouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            // The config's event now holds a reference to this creator, so later changes to the
            // setting reach OnConfigChanged.
            _config.ConfigChanged += OnConfigChanged;
        }

        #region Implementation of ITraceCreator

        public IAssessContext AssessContext { get; }
        public DataFlowRule Rule { get; }
        public ISnapshotCreator SnapshotCreator { get; }

        public abstract TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target);
        #endregion

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to other keys leave the flag as it is.
            if (e.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                _shouldCaptureStackTraces = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            }
        }
    }
}
