/*
 * Creates one event from the rule through the trace builder and attaches it to every trace already
 * recorded in the tracking context, logging each trace as it is updated. The work happens by
 * mutating those existing traces.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
    /// <summary>
    /// Creates a trace for a HtmlSanitizer.Sanitize() call
    /// </summary>
    public class ValidatorTraceCreator : SingleTargetTraceCreator
    {
        private readonly ILoggingExtensions _loggingExtensions;

        public ValidatorTraceCreator(
            DataflowRule rule,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            ILoggingExtensions loggingExtensions)
            : base(rule, tagCommand, traceBuilder)
        {
            _loggingExtensions = loggingExtensions;
        }

        public override Propagation.Updates.TraceUpdatePlan Create(
            ref DataflowContext context,
            TrackingContext tracking,
            object target)
        {
            var antiSsrfEvent = this.TraceBuilder.CreateEvent(
                this.Rule,
                ref context,
                tracking,
                this.TagCommand);

            // If the builder produced no event, no trace is touched.
            if (antiSsrfEvent == null)
            {
                return null;
            }

            // Without earlier traces there is nothing to attach to, so the event is discarded.
            if (!tracking.HasPreviousTraces)
            {
                return null;
            }

            for (int i = 0; i < tracking.PreviousTraces.Count; ++i)
            {
                var trace = tracking.PreviousTraces[i];
                // The same event instance is appended to each previous trace.
                trace.AddEvent(antiSsrfEvent);

                _loggingExtensions.LogTrace(trace);
            }
            // Null is returned on every path, so no update plan is ever handed back.
            return null;
        }
    }
}
