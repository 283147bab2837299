namespace LanlaTra.DataFlow
{
    using DalteNo.Policy;
    using LanlaTra.Model;

    /// <summary>
    /// A custom action for source creation, intended as a low-level union of all types of source event creation in the product
    /// 
    /// Event creation is achieved by composing three separate steps, which together add up to the entire set of functionality in sources:
    /// 1) Creating the actual event itself with the relevant target set, etc (provided by ICreateSourceEvent)
    /// 2) Optionally cancelling event creation if some condition exists (provided by ISourceCancelCondition)
    /// 3) Optionally adding something to the event after event creation (provided optionally by IAfterCreateSourceEvent)
    /// 
    /// This composition is done with an injected class structure.
    /// </summary>
    public class SourceActionCustom : IDataFlowAction
    {
        private readonly ISourceCancelCondition _cancelCondition;
        private readonly ICreateSourceEvent _createSourceEvent;
        private readonly IAfterCreateSourceEvent _afterCreateSourceEvent;
        private readonly IAfterSourceAction _afterSourceAction;

        private readonly IAgentContext _agentContext;

        public SourceRule Rule { get; protected set; }

        public SourceActionCustom(SourceRule rule, IAgentContext agentContext, ISourceCancelCondition cancelCondition, ICreateSourceEvent createSourceEvent, IAfterCreateSourceEvent afterCreateSourceEvent, IAfterSourceAction afterSourceAction)
        {
            Rule = rule;
            _agentContext = agentContext;
            _cancelCondition = cancelCondition;
            _createSourceEvent = createSourceEvent;
            _afterCreateSourceEvent = afterCreateSourceEvent;  // optional
            _afterSourceAction = afterSourceAction;
        }

        public void Execute(ref DataFlowContext context)
        {
            ScopeHelper scopeHelper = null;
            // An unscoped rule gets a ScopeHelper over the assess context, so the source work
            // below runs inside that scope; scoped rules skip it.
            if (!Rule.IsScoped)
            {
                scopeHelper = new ScopeHelper(_agentContext.Assess);
            }
            // The finally disposes the helper on every path, including the early return on
            // cancellation and any exception, so the scope never leaks into later calls.
            try
            {
                // check for cancellation
                if (_cancelCondition != null && _cancelCondition.ShouldCancelSource(Rule, ref context))
                {
                    return;
                }

                // actually create the source event
                Model.Trace.AssessEvent[] events = _createSourceEvent.ExecuteSensorEventLogic(Rule, ref context, _agentContext.Assess);

                // compose with optional adjustment step
                if (_afterCreateSourceEvent != null && events != null && events.Length > 0)
                {
                    // Each returned event is adjusted in place with the current request; nothing
                    // runs when the creator returns null or an empty array.
                    foreach (Model.Trace.AssessEvent evt in events)
                    {
                        _afterCreateSourceEvent.AdjustSensorEvent(evt, _agentContext.Request);
                    }
                }

                // Runs even when no events were created, as long as the source was not cancelled.
                if (_afterSourceAction != null)
                {
                    _afterSourceAction.SourceActionCompleted(Rule, ref context);
                }
            }
            finally
            {
                if (scopeHelper != null)
                {
                    scopeHelper.Dispose();
                }
            }
        }
    }
}
