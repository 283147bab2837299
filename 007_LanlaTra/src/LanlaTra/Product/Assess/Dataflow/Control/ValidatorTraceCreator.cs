/*
 * Attaches one validator event, built from the rule and the data-flow context, to every trace the
 * tracking context already holds, and logs each trace. It never returns an update plan.
 */
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Instrumentation;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.DataFlow.Control
{
    public class ValidatorTraceCreator : SingleTargetTraceCreator
    {
        private readonly ILoggingExtensions _loggingExtensions;

        public ValidatorTraceCreator(
            DataFlowRule rule,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            ILoggingExtensions loggingExtensions) 
            : base(rule, tagCommand, traceBuilder)
        {
            _loggingExtensions = loggingExtensions;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // The event is built before the check for previous traces, so CreateEvent runs even
            // when there is nothing to attach it to.
            var eventToAdd = TraceBuilder.CreateEvent(Rule, ref context, tracking, TagCommand);

            if (eventToAdd == null)
                return null;

            // With no previous traces, the event is dropped.
            if (!tracking.HasPreviousTraces)
                return null;

            for (var i = 0; i < tracking.PreviousTraces.Count; i++)
            {
                var previousTrace = tracking.PreviousTraces[i];

                // The same event instance is added to each previous trace.
                previousTrace.AddEvent(eventToAdd);
                _loggingExtensions.LogTrace(previousTrace);
            }

            return null;
        }
    }
}
