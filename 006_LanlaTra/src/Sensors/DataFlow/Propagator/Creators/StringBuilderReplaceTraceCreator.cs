/*
 * Updates taint for a StringBuilder replace call along one of two paths, chosen by what is
 * tracked. When the argument at position 1 is tracked, it computes tags for the result from that
 * argument's tags, adding this object's tags when that object is tracked too, and sets a new trace
 * if any tags remain. When only this object is tracked, it recomputes this object's tags and
 * removes the object from the trace map if none survive. The method returns true only when a new
 * trace was set.
 */
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class StringBuilderReplaceTraceCreator : BaseTraceCreator
    {
        public StringBuilderReplaceTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule,
            object target, IAssessContext assessContext)
        {
            // Position 1 is the argument whose trace is read as the previous value in this branch.
            bool parameterTracked = tracking.IsParameterTracked(1);
            if (parameterTracked)
            {
                // In this branch the first previous trace is read as the argument's trace. When
                // this object is also tracked, the second is read as this object's trace.
                AssessEvent previousEvent = tracking.PreviousTraces[0].TopEvent;
                TagRanges tagRangesForPreviousValue;
                if (previousEvent == null)
                {
                    tagRangesForPreviousValue = null;
                }
                else
                {
                    tagRangesForPreviousValue = previousEvent.TagRanges;
                }
                TagRanges tagRangesForNewValue;
                if (tagRangesForPreviousValue == null)
                {
                    // With no previous event or no tags for the argument, there is nothing to
                    // propagate, so it stops before computing anything.
                    return false;
                }

                TagRanges paramTags = null;
                // The second previous trace is read only when this object is tracked and that
                // trace exists. Otherwise this object contributes no tags.
                if (tracking.ThisObjectTracked && tracking.PreviousTraces.Count > 1)
                {
                    paramTags = tracking.PreviousTraces[1].TopEvent?.TagRanges;
                }

                // The original value is passed only when it is a string, and null otherwise.
                string returnObject = context.Original as string;
                tagRangesForNewValue = LanlaTra.Sensors.Model.TagCommands.Propagation.StringBuilderReplaceTagCommand(context.ThisObject, paramTags,
                    context.ParamArray, tagRangesForPreviousValue, returnObject);
                if (tagRangesForNewValue.HasTags())
                {
                    MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, _shouldCaptureStackTraces, false);

                    snapshot.UpdateTracked(ref tracking);
                    AssessEvent newEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, tagRangesForNewValue, tracking.PreviousTraces, assessContext);
                    tracking.NewTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
                    return true;
                }
            }
            else if (tracking.ThisObjectTracked)
            {
                string returnObject = context.Original as string;
                AssessTrace previous = tracking.PreviousTraces[0];
                // Here this object's tags go in as the parameter tags and no value tags are
                // passed, so the result reflects only what remains of this object's own taint.
                TagRanges tagRangesForReturn = LanlaTra.Sensors.Model.TagCommands.Propagation.StringBuilderReplaceTagCommand(context.ThisObject, previous.TopEvent.TagRanges,
                    context.ParamArray, null, returnObject);
                if (!tagRangesForReturn.HasTags())
                {
                    Logging.LogVerbose(() => "StringBuilderReplace replace removed taint - removing object from trace");
                    // Once the replacement leaves no tags, the object's trace map entry is dropped
                    // so later uses do not report it as tainted.
                    assessContext.TraceMap.Remove(context.ThisObject);
                }
            }
            // The this-object-only path never sets a new trace, even when tags survive, and the
            // object's existing entry is left as it is.
            return false;
        }
    }
}
