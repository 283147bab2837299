using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using DalteNo.Logs;
using System;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class PropagationTraceBuilder : IPropagationTraceBuilder
    {
        private bool _shouldCaptureStackTrace;
        private readonly IConfiguration _config;
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;

        public PropagationTraceBuilder(IAssessContext assessContext, IConfiguration config, ISnapshotCreator snapshotCreator)
        {
            _assessContext = assessContext;
            _config = config;
            _snapshotCreator = snapshotCreator;
            _shouldCaptureStackTrace = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                _shouldCaptureStackTrace = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            }
        }

        /// <summary>
        /// Returns null when tags are null or empty, or when there are no previous traces. Tags are
        /// computed first, so the tag command runs even when it is then discarded.
        /// </summary>
        public AssessEvent CreateEvent(DataFlowRule rule, ref DataFlowContext context, TrackingContext tracking, ITagCommand tagCommand)
        {
            var tags = tagCommand.Execute(ref context, tracking);
            if (tags == null)
            {
                return null;
            }
            if (!tags.HasTags())
            {
                // if tags is empty, no need to proceed as the event would have nothing but a stack trace
                return null;
            }
            if (!tracking.HasPreviousTraces)
            {
                return null;
            }
            return BuildAssessEvent(rule, ref context, tracking, tags);
        }

        #region Implementation of IPropagationTraceBuilder
        public AssessTrace Create(DataFlowRule rule, ref DataFlowContext context, TrackingContext tracking, ITagCommand tagCommand)
        {
            var newEvent = CreateEvent(rule, ref context, tracking, tagCommand);
            if(newEvent == null)
            {
                return null;
            }

            // The new trace extends the previous traces with the new event on top.
            return new AssessTrace(tracking.PreviousTraces, newEvent);
        }
        #endregion

        private AssessEvent BuildAssessEvent(DataFlowRule rule, ref DataFlowContext context, TrackingContext tracking, TagRanges tags)
        {
            // The stack trace is captured only when assess.stacktraces is not None; the flag
            // follows config changes.
            MethodSnapshot snapshot = _snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, _shouldCaptureStackTrace, false);

            // if one of the values stored in the trackingContext was either the return object or the target object
            // the method snapshot may have a stale version of those values for the args object array (or this)
            // so we should get whichever the most recently captured value was
            snapshot.UpdateTracked(tracking);

            // Each event draws a fresh id from the shared context.
            AssessEvent assessEvent = new AssessEvent(snapshot, _assessContext.GetNewEventId(), tracking.PreviousTraces, rule)
            {
                TagRanges = tags
            };

            assessEvent.AddOperationProperty(rule.Operation);
            return assessEvent;
        }
    }
}
