using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Model.EventCapture;

namespace LanlaTra.DataFlow {
    /// <summary>
    /// Builds the finding event for a satisfied trigger, copying tags from the last tracked trace.
    /// </summary>
    public class DefaultTriggerEventCreator : ITriggerEventCreator {

        private readonly TriggerRule _rule;
        private readonly IAssessContext _assessContext;

        public DefaultTriggerEventCreator(TriggerRule rule, IAssessContext assessContext) {
            _rule = rule;
            _assessContext = assessContext;
        }

        public AssessEvent CreateTriggerEvent(ref DataFlowContext context, ref TrackingContext tracking) {

            // The snapshot must be taken before the event is created, because the factory reads
            // it.
            var methodSnapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, _rule.SigInfo, true, true);

            // create an AssessEvent to be our event added to the Trace
            var assessEvent = AssessEventFactory.CreateForTrigger(_rule, methodSnapshot, tracking.PreviousTraces, _assessContext);

            // update tracking information if we have one - note that tracking information might not be present if a event matched
            // a rule just by inspecting the parameters, so thats why we check for null here
            if (tracking.PreviousTraces != null && tracking.PreviousTraces.Count > 0) {
                methodSnapshot.UpdateTracked(ref tracking);
                // augment our tagRanges with the last trace in the list
                var lastPreviousTrace = tracking.PreviousTraces[tracking.PreviousTraces.Count - 1];
                var lastPreviousEvent = lastPreviousTrace.TopEvent;
                // The tags are copied into a new TagRanges so the finding does not share the
                // source event's ranges.
                assessEvent.TagRanges = new TagRanges();
                assessEvent.TagRanges.AddTagRanges(lastPreviousEvent.TagRanges);
            }

            return assessEvent;
        }
    }
}
