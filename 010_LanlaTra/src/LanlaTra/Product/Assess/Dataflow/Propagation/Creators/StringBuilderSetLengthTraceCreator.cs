/*
 * Handles SetLength on a tracked StringBuilder. A null tag result from the tag command removes the
 * builder from the thread's trace map. Otherwise a propagation event is appended to the builder's
 * existing trace in place. Create returns null on both paths, so no new trace is planned.
 */
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.TagCommands;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
    {
        private readonly ITagCommand _tagCommand;
        private readonly IEventIdProvider _eventIdProvider;

        public StringBuilderSetLengthTraceCreator(
            DataflowRule rule,
            ITagCommand tagCommand,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IConfiguration config,
            ISnapshotCreator snapshotCreator) : base(
                rule, threadDataContainer, config, snapshotCreator)
        {
            _tagCommand = tagCommand;
            _eventIdProvider = eventIdProvider;
        }

        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            TagRanges tagRanges = _tagCommand.Execute(ref context, tracking);
            // Only null triggers removal. An empty but non-null TagRanges still falls through and
            // produces an event.
            if (tagRanges == null)
            {
                if (context.ThisObject != null)
                {
                    var traceMap = ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
                    if (traceMap != null)
                    {
                        traceMap.Remove(context.ThisObject);
                    }
                }
                return null;
            }

            var method = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces);
            method.UpdateTracked(tracking);
            var propagationEvent = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = tagRanges
            };
            propagationEvent.AddOperationProperty(Rule.Operation);

            // The event extends this object's own trace instead of starting a new one. If this
            // object has no trace, the event is built but not recorded anywhere.
            var thisObjectTrace = tracking.GetTraceForThis();
            if (thisObjectTrace != null)
            {
                thisObjectTrace.AddEvent(propagationEvent);
            }

            // The update is done by mutating the existing trace, so there is no plan to return.
            return null;
        }
    }
}
