using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.DataFlow.Source.Post;

namespace LanlaTra.Product.Assess.DataFlow.Source
{
    /// <summary>
    /// This is the root atomic data flow action that identifies a string as an untrusted source input. It contains a
    /// cancellation condition used to cancel event processing, and a action strategy used to track source events 
    /// based on the instrumented callable type.
    /// </summary>
    public class SourceAction : IDataFlowAction
    {
        public SourceRule Rule { get; protected set; }
        private readonly ISourceCancelCondition _cancelCondition;
        private readonly ISourceStrategy _sourceStrategy;
        private readonly IAfterSourceAction _afterSourceAction;

        public SourceAction(SourceRule rule, ISourceCancelCondition cancelCondition, ISourceStrategy sourceStrategy,
            IAfterSourceAction afterSourceAction)
        {
            Rule = rule;
            _cancelCondition = cancelCondition;
            _sourceStrategy = sourceStrategy;
            _afterSourceAction = afterSourceAction;
        }

        /// <summary>
        /// The order is fixed: a null target or a met cancel condition stops the action before any
        /// source event is built or the after-source step runs.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            var target = context.GetSpecifiedObject(Rule.Target);
            if (target == null)
                return;

            // The cancel condition is optional; without one, every non-null target is handed to
            // the strategy.
            if (_cancelCondition != null && _cancelCondition.ShouldCancelSource(ref context))
                return;

            _sourceStrategy.Execute(Rule, ref context, target);

            // The after-source step is optional and runs only after the strategy has executed.
            _afterSourceAction?.SourceActionCompleted(Rule, ref context);
        }
    }
}
