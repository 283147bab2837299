/*
 * Builds one validator event from the data-flow rule and the tag command. It then appends that
 * same event to every trace in the tracking context and logs each updated trace. Create does its
 * work by changing the existing traces in place and returns null instead of an update plan.
 */
using DalteNo.Policy;
using LanlaTra.Sensors.Model;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Utilities;

namespace LanlaTra.Assess.DataFlow.Control
{
    /// <summary>
    /// Creates validator event and adds it to each trace known to the given tracking context.
    /// </summary>
    public class ValidatorTraceCreator : SingleTargetTraceCreator
    {
        private readonly ILoggingExtensions loggingExtensions;
        public ValidatorTraceCreator(DataFlowRule rule,
                                     ITagCommand tagCommand,
                                     IPropagationTraceBuilder traceBuilder,
                                     ILoggingExtensions loggingExtensions)
                                     : base(rule, tagCommand, traceBuilder)
        {
            this.loggingExtensions = loggingExtensions;
        }

        /// <inheritdoc/>
        public override TraceUpdatePlan Create(
            ref DataFlowContext context,
            TrackingContext tracking,
            object target)
        {
            // A null event means the trace builder produced nothing, and the traces are left
            // untouched.
            var potentialControl = TraceBuilder.CreateEvent(Rule, ref context, tracking, TagCommand);
            if (potentialControl is null)
            {
                return null;
            }
            for (int i = 0; i < tracking.PreviousTraces.Count; i++)
            {
                var trace = tracking.PreviousTraces[i];
                trace.Events.Add(potentialControl);
                loggingExtensions.LogTrace(trace);
            }
            // The result is null on every path; the change is already stored on the traces above.
            return null;
        }
    }
}
