/*
 * Builds the assess event for a trigger rule hit. It snapshots the current method call using the
 * rule's signature info, then lets the event factory build the event from that snapshot and any
 * earlier traces. When earlier traces exist, it also updates the snapshot's tracked data and
 * carries tag ranges forward from the most recent trace's top event.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.EventCapture.FuncClasses;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;
using DalteNo.Logs;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class DefaultTriggerEventCreator : ITriggerEventCreator
    {
        private readonly TriggerRule _rule;
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;

        public DefaultTriggerEventCreator(TriggerRule rule, IAssessContext assessContext, ISnapshotCreator snapshotCreator)
        {
            _rule = rule;
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
        }

        public AssessEvent CreateTriggerEvent(ref DataflowContext context, Tracking.TrackingContext tracking)
        {
            var methodSnapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, true, true);
            var triggerEvent = AssessEventFactory.CreateForTrigger(_rule, methodSnapshot, tracking.PreviousTraces, _assessContext);

            if (tracking.PreviousTraces != null && tracking.PreviousTraces.Count > 0)
            {
                methodSnapshot.UpdateTracked(tracking);
                // Only the last entry in PreviousTraces supplies tag ranges; earlier traces go to
                // the factory but are not merged here.
                var lastMatchedTopEvent = tracking.PreviousTraces[tracking.PreviousTraces.Count - 1].TopEvent;
                // A fresh TagRanges replaces whatever the factory assigned before the top event's
                // ranges are added.
                triggerEvent.TagRanges = new TagRanges();
                triggerEvent.TagRanges.AddTagRanges(lastMatchedTopEvent.TagRanges);
            }

            return triggerEvent;
        }
    }
}
