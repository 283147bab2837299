/*
 * Builds one event from the rule for a validator call and appends it to every previous trace in
 * the tracking context, logging each trace after the append. It changes existing traces directly
 * and always returns null, so it never produces a TraceUpdatePlan.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
    public class ValidatorTraceCreator : SingleTargetTraceCreator
    {
        private readonly ILoggingExtensions _loggingExtensions;

        public ValidatorTraceCreator(DataflowRule rule,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            ILoggingExtensions loggingExtensions)
            : base(rule, tagCommand, traceBuilder)
        {
            _loggingExtensions = loggingExtensions;
        }

        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            // The event is created before the previous traces are checked. If there is no event or
            // no previous trace, nothing is changed.
            var newEvent = TraceBuilder.CreateEvent(Rule, ref context, tracking, TagCommand);
            if (newEvent == null)
            {
                return null;
            }
            if (tracking.HasPreviousTraces == false)
            {
                return null;
            }

            // The same event instance is added to each previous trace, and each trace is logged
            // after the append.
            for (var i = 0; i < tracking.PreviousTraces.Count; i++)
            {
                var previousTrace = tracking.PreviousTraces[i];
                previousTrace.AddEvent(newEvent);
                _loggingExtensions.LogTrace(previousTrace);
            }

            // Null is returned even after traces were updated, because all work happens in the
            // loop above.
            return null;
        }
    } //class
} //namespace
