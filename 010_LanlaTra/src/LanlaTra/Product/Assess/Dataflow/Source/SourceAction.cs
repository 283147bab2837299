/*
 * Runs one source rule on an intercepted call. It resolves the rule's target from the dataflow
 * context and lets an optional cancel condition veto the source. It then delegates event creation
 * to the strategy and afterwards notifies the optional after-source action.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Source.Cancellation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.Dataflow.Source.Post;

namespace LanlaTra.Product.Assess.Dataflow.Source
{
    public class SourceAction : IDataflowAction
    {
        private readonly ISourceCancelCondition _cancelCondition;
        private readonly ISourceStrategy _sourceStrategy;
        private readonly IAfterSourceAction _afterSourceAction;

        public SourceRule Rule { get; protected set; }

        public SourceAction(SourceRule rule, ISourceCancelCondition cancelCondition, ISourceStrategy sourceStrategy, IAfterSourceAction afterSourceAction)
        {
            this.Rule = rule;
            _cancelCondition = cancelCondition;
            _sourceStrategy = sourceStrategy;
            _afterSourceAction = afterSourceAction;
        }

        public void Execute(ref DataflowContext context)
        {
            var target = context.GetSpecifiedObject(this.Rule.Target);
            // A call with no target object produces no source and no after-source notification.
            if (target is null)
            {
                return;
            }

            if (_cancelCondition != null)
            {
                if (_cancelCondition.ShouldCancelSource(ref context))
                {
                    return;
                }
            }

            _sourceStrategy.Execute(this.Rule, ref context, target);

            // Reached only when the target exists and the source was not cancelled, whether or not
            // the strategy created an event.
            _afterSourceAction?.SourceActionCompleted(this.Rule, ref context);
        }
    }
}
