using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Builders
{
    /// <summary>
    /// Captures the sink call and makes it the last event of the flow: its parents are the traces
    /// the evaluator found, its tags are those of the tainted data that reached the call.
    /// </summary>
    public class TriggerEventBuilder : ITriggerEventBuilder
    {
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IEventIdProvider _eventIdProvider;

        public TriggerEventBuilder(ISnapshotCreator snapshotCreator, IEventIdProvider eventIdProvider)
        {
            _snapshotCreator = snapshotCreator;
            _eventIdProvider = eventIdProvider;
        }

        public AssessEvent Create(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            MethodSnapshot snapshot = _snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true, true);
            // The objects that carried a trace into the call are marked, so the report can bind
            // the tag ranges to them.
            snapshot.UpdateTracked(tracking);

            return new AssessEvent(snapshot, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, rule)
            {
                TagRanges = GetTaintedTagRanges(rule, tracking)
            };
        }

        /// <summary>
        /// The tags of the receiver when it is tracked, else of the first tracked parameter the rule
        /// names; null when nothing tracked reached the call.
        /// </summary>
        private static TagRanges GetTaintedTagRanges(TriggerRule rule, TrackingContext tracking)
        {
            AssessTrace trace = tracking.GetTraceForThis();
            if (trace == null && rule.Parameters != null)
            {
                for (var i = 0; i < rule.Parameters.Length && trace == null; i++)
                {
                    trace = tracking.GetTraceForParameter(rule.Parameters[i].ParameterIndex - 1);
                }
            }

            if (trace == null && tracking.HasPreviousTraces)
            {
                trace = tracking.PreviousTraces[0];
            }

            return trace?.TopEvent.TagRanges;
        }
    }
}
