using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using NLog;
using LanlaTra.Utilities;

namespace LanlaTra.Assess.DataFlow.Control
{
    /// <summary>
    /// Special trace creator for validators.  If a control method returns one or more traces we apply the
    /// match information to each validator event.
    /// Example:  Input validator, we need to apply the VALIDATED_ALLOWLIST tag to the event, and each downstream reference to the string.
    /// Example:  A vulnerability could have multiple validated rules applied, each applied to their returning event.
    /// </summary>
    public class ValidatorTraceCreator : SingleTargetTraceCreator
    {
        private readonly ILoggingExtensions _loggingExtensions;

        public ValidatorTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, ILoggingExtensions loggingExtensions) :
            base(rule, tagCommand, traceBuilder)
        {
            _loggingExtensions = loggingExtensions;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var validatorEvent = TraceBuilder.CreateEvent(Rule, ref context, tracking, TagCommand);
            // A null event, for example when no tag applies, leaves the traces unchanged.
            if (validatorEvent == null) return null;

            for (var index = 0; index < tracking.PreviousTraces.Count; index++)
            {
                var trace = tracking.PreviousTraces[index];
                // Every earlier trace gets the same event instance, so a vulnerability built from
                // any of them shows the validation.
                trace.Events.Add(validatorEvent);
                _loggingExtensions.LogTrace(trace);
            }

            return null;
        }
    }
}
