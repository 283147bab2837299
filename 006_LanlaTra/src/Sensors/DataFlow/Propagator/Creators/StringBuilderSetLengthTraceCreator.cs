/*
 * Handles setting a length by keeping only the tags that fall within the first newLength
 * characters. Rather than setting a new trace, it appends the event to the existing first previous
 * trace. A length of zero, or a cut that leaves no tags, removes this object from the trace map
 * instead. The method always returns false, so tracking.NewTrace is never set here.
 */
using DalteNo.CommonConfig;
using DalteNo.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
    {
        public StringBuilderSetLengthTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking,
            DataFlowRule rule, object target, IAssessContext assessContext)
        {
            // This unboxing cast requires the first argument to be a boxed int.
            int newLength = (int)context.ParamArray[0];

            if (newLength != 0)
            {
                TagRanges rangeTags = new TagRanges();
                // The subset starts at 0 with length newLength, so only tags inside the kept
                // prefix survive. For example, tags on characters 5 to 9 are all lost when the
                // length is set to 3.
                rangeTags.Subset(tracking.PreviousTraces[0].TopEvent.TagRanges, 0, newLength);
                if (rangeTags.HasTags())
                {
                    MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, _shouldCaptureStackTraces, false);
                    snapshot.UpdateTracked(ref tracking);
                    AssessEvent newEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, rangeTags, tracking.PreviousTraces, assessContext);
                    // The event is added to the existing trace in place, which is why no new trace
                    // is reported.
                    tracking.PreviousTraces[0].Events.Add(newEvent);
                }
                else
                {
                    assessContext.TraceMap.Remove(context.ThisObject);
                }
            }
            else
            {
                assessContext.TraceMap.Remove(context.ThisObject);
            }

            return false;
        }
    }
}
