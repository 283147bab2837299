/*
 * Records a StringBuilder SetLength call by updating the builder's existing trace rather than
 * creating a new one. The tag command computes the remaining ranges. A null result removes the
 * builder from the trace map. Otherwise a propagation event carrying those ranges and the rule's
 * operation is appended to the trace of the this object.
 */
using DalteNo.Configurations;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
    {
        private readonly ITagCommand _tagCommand;

        public StringBuilderSetLengthTraceCreator(DataFlowRule rule, ITagCommand tagCommand,
                                                  IAssessContext assessContext, IConfiguration config,
                                                  ISnapshotCreator snapshotCreator)
            : base(rule, assessContext, config, snapshotCreator)
        {
            _tagCommand = tagCommand;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            TagRanges tagRanges = _tagCommand.Execute(ref context, tracking);
            // Only null counts as losing taint here, so an empty but non-null result still appends
            // an event.
            if (tagRanges == null)
            {
                AssessContext.TraceMap.Remove(context.ThisObject);
                return null;
            }
            MethodSnapshot method = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, _shouldCaptureStackTraces);

            method.UpdateTracked(tracking);
            AssessEvent assessEvent = new AssessEvent(method, AssessContext.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = tagRanges
            };

            assessEvent.AddOperationProperty(Rule.Operation);
            // The event goes onto the builder's own trace, which is why null is returned on both
            // paths.
            tracking.GetTraceForThis().Events.Add(assessEvent);

            return null;
        }
    }
}
