using System;
using DalteNo.Configurations;
using DalteNo.Logs.Macros;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    ///     Taint propagator for System.Text.StringBuilder::Replace(System.String, System.String)
    /// </summary>
    public class StringBuilderReplaceTraceCreator : BaseTraceCreator
    {
        /// <summary>
        ///     Tag command ( used to check existing taint ranges against current offset )
        /// </summary>
        private readonly ITagCommand TagCommand;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">Data flow rule</param>
        /// <param name="tagCommand">Tag command</param>
        /// <param name="assessContext">Assess context</param>
        /// <param name="config">Config</param>
        /// <param name="snapshotCreator">Snapshot creator</param>
        public StringBuilderReplaceTraceCreator(
            DataFlowRule rule,
            ITagCommand tagCommand,
            IAssessContext assessContext,
            IConfiguration config,
            ISnapshotCreator snapshotCreator) : base(rule, assessContext, config, snapshotCreator)
        {
            this.TagCommand = tagCommand;
        }

        /// <summary>
        /// Creates a trace for the propagator rule and updates taint on the target
        /// </summary>
        /// <param name="context">Data flow context</param>
        /// <param name="tracking">Tracking context</param>
        /// <param name="target">Target of the trace</param>
        /// <returns>Trace update plan</returns>
        public override TraceUpdatePlan Create(
            ref DataFlowContext context,
            TrackingContext tracking,
            object target)
        {
            // When the replace left the text unchanged, the existing taint stays as it is and no
            // event is recorded.
            var original = context.Original.ToString();
            var final = context.ThisObject.ToString();
            if (string.Equals(original, final, StringComparison.Ordinal))
            {
                return null;
            }
            // create an event for this trace
            var tags = TagCommand.Execute(ref context, tracking); 
            // A null or empty tag result means the replace removed all tainted text.
            if (tags == null || !tags.HasTags())
            {
                // remove the string builder from the trace map if either the command returned a null value - it is a pattern in the commands that
                // `null` value means the tainted input is not tainted. In addition, if it has no tags we have a situation where the tracked
                // string was removed and there is no need to propogated taint.
                if (tracking.IsThisTracked())
                {
                    DalteNo.Logs.Logging.LogVerbose(() => "StringBuilderReplace replace removed taint - removing object from trace");
                    AssessContext.TraceMap.Remove(context.ThisObject);
                }

                return null;
            }
            // The snapshot is taken after the replace, so it reflects the builder's final content.
            var snapshot = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, _shouldCaptureStackTraces);
            snapshot.UpdateTracked(tracking);
            var evt = LanlaTra.Model.Trace.AssessEventFactory.CreateForPropagator(
                Rule,
                snapshot,
                tags,
                tracking.PreviousTraces,
                AssessContext);

            // The new trace sits on top of the earlier traces. The plan then adds or replaces the
            // builder's entry in the trace map.
            var newTrace = new AssessTrace(tracking.PreviousTraces, evt);
            
            // add or update string builders taint and trace in the global map
            return new TraceUpdatePlan(target, newTrace);
        }
    }
}
