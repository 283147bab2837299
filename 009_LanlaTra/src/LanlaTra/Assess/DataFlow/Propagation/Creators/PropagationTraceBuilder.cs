using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Data flow trace builder
    /// </summary>
    public class PropagationTraceBuilder: IPropagationTraceBuilder
    {
        /// <summary>
        /// Should capture stack traces
        /// </summary>
        private bool ShouldCaptureStackTraces = false;

        /// <summary>
        /// Config
        /// </summary>
        private readonly IConfiguration ConfigManager;

        /// <summary>
        /// Assess context
        /// </summary>
        private readonly IAssessContext AssessContext;

        /// <summary>
        /// Snapshot creator
        /// </summary>
        private readonly ISnapshotCreator SnapshotCreator;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="assessContext">Assess context</param>
        /// <param name="config">Config</param>
        /// <param name="snapshotCreator">Snapshot creator</param>
        public PropagationTraceBuilder(
            IAssessContext assessContext,
            IConfiguration config,
            ISnapshotCreator snapshotCreator)
        {
            AssessContext = assessContext;
            ConfigManager = config;
            SnapshotCreator = snapshotCreator;
            // The flag is read once here and refreshed only through the change handler. Any level
            // other than None turns stack capture on.
            ShouldCaptureStackTraces = ConfigManager.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            // The subscription lets a running builder follow later stack trace setting changes
            // without being rebuilt.
            ConfigManager.ConfigChanged += OnConfigChange;
        }
        
        /// <summary>
        /// Config change handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Arguments</param>
        private void OnConfigChange(object sender, ConfigValuesChangedEventArgs args)
        {
            // Only a change to the stack trace key triggers a re-read. Changes to other keys leave
            // the flag as it is.
            if (args.ChangedValueKeys.Contains("assess.stacktraces"))
            {
                ShouldCaptureStackTraces = ConfigManager.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
            }
        }

        /// <summary>
        /// Creates an event for the tag operation
        /// Returns null if the input to the operation is not tagged or if there are not tags for the return value of the call
        /// </summary>
        /// <param name="rule">Data flow rule</param>
        /// <param name="context">Data flow context</param>
        /// <param name="tracking">Tracking context</param>
        /// <param name="tagCommand">Tag command</param>
        /// <returns>Assess event</returns>
        public AssessEvent CreateEvent(
            DataFlowRule rule,
            ref DataFlowContext context,
            TrackingContext tracking,
            ITagCommand tagCommand)
        {
            // A null result from the command means the input is not tainted, which is the same
            // outcome as an empty tag set.
            var tags = tagCommand.Execute(ref context, tracking);
            if (tags == null)
            {
                return null;
            }

            if (!tags.HasTags())
            {
                return null;
            }

            // An event is only built on top of earlier traces. Tags with no tracked history
            // produce no event.
            if (!tracking.HasPreviousTraces)
            {
                return null;
            }

            return CreateEvent(rule, ref context, tracking, tags);
        }

        /// <summary>
        /// Creates an trace for the tag operation
        /// </summary>
        /// <param name="rule">Data flow rule</param>
        /// <param name="context">Data flow context</param>
        /// <param name="tracking">Tracking context</param>
        /// <param name="tagCommand">Tag command</param>
        /// <returns>Trace</returns>
        public AssessTrace Create(DataFlowRule rule, ref DataFlowContext context, TrackingContext tracking, ITagCommand tagCommand)
        {
            var evt = CreateEvent(rule, ref context, tracking, tagCommand);

            if (evt == null)
            {
                return null;
            }

            // The new trace chains the earlier traces under the new event, and that event becomes
            // the top.
            return new AssessTrace(tracking.PreviousTraces, evt);
        }

        /// <summary>
        /// Creates an event for the tag operation
        /// </summary>
        /// <param name="rule">Rule</param>
        /// <param name="context">Data flow context</param>
        /// <param name="tracking">Tracking context</param>
        /// <param name="tags">Tag ranges for the event</param>
        /// <returns>Assess event</returns>
        private AssessEvent CreateEvent(
            DataFlowRule rule,
            ref DataFlowContext context,
            TrackingContext tracking,
            TagRanges tags)
        {
            // A snapshot of the call is taken first. The stack is captured only when the current
            // setting allows it.
            var snapshot = SnapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, ShouldCaptureStackTraces);
            // The snapshot is marked with what the tracking context reports as tracked before the
            // event is built from it.
            snapshot.UpdateTracked(tracking);

            // Each event takes a new id from the assess context so events in the same chain can be
            // told apart.
            var evt = new AssessEvent(snapshot, AssessContext.GetNewEventId(), tracking.PreviousTraces, rule)
            {
                TagRanges = tags
            };

            evt.AddOperationProperty(rule.Operation);

            return evt;
        }
    }
}
