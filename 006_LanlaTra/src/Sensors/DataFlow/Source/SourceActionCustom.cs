using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Runs one source rule: optional cancel check, event creation, per-event adjustment, then
    /// completion callback.
    /// </summary>
    public class SourceActionCustom : IDataFlowAction
    {
        private readonly ISourceCancelCondition _cancelCondition;
        private readonly ICreateSourceEvent _createSourceEvent;
        private readonly IAfterCreateSourceEvent _afterCreateSourceEvent;
        private readonly IAfterSourceAction _afterSourceAction;
        private readonly IAgentContext _agentContext;
        public SourceRule Rule { get; protected set; }
        public SourceActionCustom(
            SourceRule rule,
            IAgentContext agentContext,
            ISourceCancelCondition cancelCondition,
            ICreateSourceEvent createSourceEvent,
            IAfterCreateSourceEvent afterCreateSourceEvent,
            IAfterSourceAction afterSourceAction
            )
        {
            Rule = rule;
            _agentContext = agentContext;
            _cancelCondition = cancelCondition;
            _createSourceEvent = createSourceEvent;
            _afterCreateSourceEvent = afterCreateSourceEvent;
            _afterSourceAction = afterSourceAction;
        }

        public void Execute(ref DataFlowContext context)
        {
            // This merges any Observations captured into the new assess event object.
            // We want these to be created after the new event is created.
            ScopeHelper scopeHelper = null;
            // Unscoped rules get a ScopeHelper for the whole action; it is disposed in finally, so
            // early return or exceptions still close it.
            if (!Rule.IsScoped)
            {
                scopeHelper = new ScopeHelper(_agentContext.Assess);
            }
            try
            {
                // We may want to cancel the source event from being created,
                // if the implementation deems it necessary
                if (_cancelCondition != null && _cancelCondition.ShouldCancelSource(Rule, ref context))
                {
                    // When cancelled, neither the creator nor the after-source callback runs.
                    return;
                }

                // Sensors that do create source events return back the created source events
                AssessEvent[] createdSourceEvents = _createSourceEvent.ExecuteSensorEventLogic(Rule, ref context, _agentContext.Assess);
                // Allow for change in source events that are created
                if (_afterCreateSourceEvent != null &&
                    createdSourceEvents != null &&
                    createdSourceEvents.Length > 0)
                {
                    foreach (var sourceEvent in createdSourceEvents)
                    {
                        _afterCreateSourceEvent.AdjustSensorEvent(sourceEvent, _agentContext.Request);
                    }
                }
                // Allow for clean up code does need to happen after the source events have been created
                _afterSourceAction?.SourceActionCompleted(Rule, ref context);
            }
            finally
            {
                scopeHelper?.Dispose();
            }

        }

    }
}
