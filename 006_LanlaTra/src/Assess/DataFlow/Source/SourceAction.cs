using System;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Source
{
    /// <summary>
    /// Action in the context of DataFlow is defined as something that the DataFlowManager can perform on a set of given instructions
    /// based off an IDataFlowRule object.
    /// This action contains the logic to add a sensor event to the app context as a source based on SourceRule passed in to the constructor.
    /// </summary>
    public class SourceAction : IDataFlowAction
    {
        public SourceRule Rule { get; protected set; }
        private readonly ISourceCancelCondition _cancelCondition;
        private readonly ISourceStrategy _sourceStrategy;
        private readonly IAfterSourceAction _afterSourceAction;
        private readonly IAssessContext _assessContext;

        public SourceAction(SourceRule rule, IAssessContext assessContext, ISourceCancelCondition cancelCondition, ISourceStrategy sourceStrategy, IAfterSourceAction afterSourceAction)
        {
            this.Rule = rule;
            _assessContext = assessContext;
            _cancelCondition = cancelCondition;
            _sourceStrategy = sourceStrategy;
            _afterSourceAction = afterSourceAction;
        }

        /// <summary>
        /// Execute is called when all method interceptions that are a part of the same DataFlowRule have been
        /// hit and all conditions satisfied.
        ///
        /// Adds a sensor event as a source.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            ScopeHelper scopeHelper = null;
            if (!Rule.IsScoped)
            {
                scopeHelper = new ScopeHelper(_assessContext);
            }

            try
            {
                var target = context.GetSpecifiedObject(Rule.Target);
                // A null target means there is nothing to taint, so neither the cancel check nor
                // the strategy runs.
                if(target == null)
                {
                    return;
                }
                // The cancel condition is optional. When present it can veto the source before any
                // event is built.
                if (_cancelCondition != null && _cancelCondition.ShouldCancelSource(ref context))
                {
                    return;
                }
                _sourceStrategy.Execute(Rule, ref context, target);
                // Runs only after the strategy returns normally.
                _afterSourceAction?.SourceActionCompleted(Rule, ref context);
            }
            finally
            {
                scopeHelper?.Dispose();
            }

        }
    }
}
