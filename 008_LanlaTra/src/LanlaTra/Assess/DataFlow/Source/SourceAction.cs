/*
 * Applies one source rule to a data flow context by looking up the rule's target object, stopping
 * if it is absent or the optional cancel condition says so, then passing the rule, context and
 * object to the source strategy before notifying the optional completion hook. The context is
 * passed by reference so each collaborator works on the same instance in turn.
 */
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Events;

namespace LanlaTra.Assess.DataFlow.Source
{
    public class SourceAction : IDataFlowAction
    {
        public SourceRule Rule { get; protected set; }
        private readonly ISourceCancelCondition _cancelCondition;
        private readonly ISourceStrategy _sourceStrategy;
        private readonly IAfterSourceAction _afterSourceAction;
        private readonly IAssessContext _assessContext;

        public SourceAction(SourceRule rule, IAssessContext assessContext, ISourceCancelCondition cancelCondition, ISourceStrategy sourceStrategy, IAfterSourceAction afterSourceAction)
        {
            Rule = rule;
            _assessContext = assessContext;
            _cancelCondition = cancelCondition;
            _sourceStrategy = sourceStrategy;
            _afterSourceAction = afterSourceAction;
        }

        public void Execute(ref DataFlowContext context)
        {
            var obj = context.GetSpecifiedObject(Rule.Target);
            // With no target object, neither the strategy nor the completion hook runs.
            if (obj == null)
            {
                return;
            }

            // The cancel condition and completion hook may be null and are then skipped, but the
            // strategy is called without a null check.
            if (_cancelCondition != null)
            {
                if (_cancelCondition.ShouldCancelSource(ref context))
                {
                    return;
                }
            }

            _sourceStrategy.Execute(Rule, ref context, obj);
            // Runs only after the strategy, so it sees the context as the strategy left it.
            _afterSourceAction?.SourceActionCompleted(Rule, ref context);
        }
    }
}
