/*
 * Records a length change on a tracked StringBuilder by updating its existing trace instead of
 * creating a new one. The tag command computes the tags left after the change. If it returns none,
 * the builder is dropped from the trace map. Otherwise a method snapshot and an event carrying
 * those tags are appended to the builder's current trace. Create returns null in both cases, so no
 * update plan is produced.
 */
using DalteNo.Policy;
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
    /// This class handles the cases where StringBuilder.Length is set.
    /// We need to take the characters that were just truncated and represent them
    /// with same tags at the end of the StringBuilder.
    /// </summary>
    public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
    {
        private readonly ITagCommand _tagCommand;

        public StringBuilderSetLengthTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IAssessContext assessContext, Common.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator)
            : base(rule, assessContext, config, snapshotCreator)
        {
            this._tagCommand = tagCommand;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var tags = this._tagCommand.Execute(ref context, tracking);

            // Only null triggers removal; an empty but non-null tag set still gets an event.
            if (tags == null)
            {
                this.AssessContext.TraceMap.Remove(context.ThisObject);
            }
            else
            {
                var methodSnapshot = this.SnapshotCreator.CaptureMethodCall(
                    ref context,
                    this.Rule.SigInfo,
                    this._shouldCaptureStackTraces,
                    captureReturnValue: false);
                methodSnapshot.UpdateTracked(tracking);

                var evt = new AssessEvent(methodSnapshot, this.AssessContext.GetNewEventId(), tracking.PreviousTraces, this.Rule)
                {
                    TagRanges = tags,
                };
                evt.AddOperationProperty(this.Rule.Operation);

                // Mutates the trace already mapped to the builder in place rather than replacing
                // it.
                tracking.GetTraceForThis().Events.Add(evt);
            }

            return null;
        }
    }
}
