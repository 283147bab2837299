/*
 * Updates taint when a StringBuilder's length is set. The tag command gives the builder's
 * remaining tags. A null result removes the builder from the thread's trace map. Otherwise a new
 * event is appended directly to the builder's existing trace. No plan is ever returned, because
 * both branches change state in place.
 */
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
    {
        private readonly ITagCommand _tagCommand;
        private readonly IEventIdProvider _eventIdProvider;

        public StringBuilderSetLengthTraceCreator(DataFlowRule rule, ITagCommand tagCommand,
            IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider,
            IConfiguration config, ISnapshotCreator snapshotCreator)
            : base(rule, threadDataContainer, config, snapshotCreator)
        {
            _tagCommand = tagCommand;
            _eventIdProvider = eventIdProvider;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var tags = _tagCommand.Execute(ref context, tracking);
            // Only null triggers removal; unlike the Replace creator, a non-null but empty tag set
            // still records an event.
            if (tags == null)
            {
                if (context.ThisObject != null)
                {
                    ITraceMap assessTraceMap = ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
                    // Nothing is removed when there is no assess context or trace map.
                    assessTraceMap?.Remove(context.ThisObject);
                }
            }
            else
            {
                var methodSnapshot = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces, false);
                methodSnapshot.UpdateTracked(tracking);
                var newEvent = new AssessEvent(methodSnapshot, _eventIdProvider.GetNewEventId(),
                    tracking.PreviousTraces, Rule)
                {
                    TagRanges = tags
                };
                newEvent.AddOperationProperty(Rule.Operation);
                AssessTrace currentTrace = tracking.GetTraceForThis();
                // If the builder has no trace, the event is built but not stored anywhere.
                currentTrace?.AddEvent(newEvent);
            }
            // Returns null on every path, since the trace is either removed or extended in place.
            return null;
        }
    }
}
