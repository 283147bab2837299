using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Source
{
    public class SourceAction : IDataFlowAction
    {
        public SourceRule Rule { get; protected set; }

        private readonly IAssessContext assessContext;
        private readonly ISourceCancelCondition cancelCondition;
        private readonly ISourceStrategy postTrackingAction;
        private readonly IAfterSourceAction afterSourceAction;

        public SourceAction(SourceRule rule,
                            IAssessContext assessContext,
                            ISourceCancelCondition cancelCondition,
                            ISourceStrategy sourceStrategy, 
                            IAfterSourceAction afterSourceAction)
        {
            Rule = rule;
            this.assessContext = assessContext;
            this.cancelCondition = cancelCondition;
            postTrackingAction = sourceStrategy;
            this.afterSourceAction = afterSourceAction;
        }

        /// <summary>
        /// Turns a matched source rule into trace events for its target, unless the target is
        /// missing or a cancel condition applies.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            // If rule is scoped, guard against recursion
            ScopeHelper scopeHelper = Rule.IsScoped ? null : new ScopeHelper(assessContext);

            try
            {
                // Determine if we have a sensor object corresponding to source target,
                // and if so, what kind of event (string, char[], or arbitrary object)
                var target = context.GetSpecifiedObject(Rule.Target);
                // Without a target object there is nothing to mark, so no event is built and the
                // strategy is not called.
                if (target == null)
                    return;

                // Determine if we should allow source to execute or if it should be cancelled
                if (cancelCondition != null && cancelCondition.ShouldCancelSource(ref context))
                    return;

                // Create and insert Trace and AssessEvent objects into TraceMap, if not already present
                postTrackingAction.Execute(Rule, ref context, target);

                // Perform special actions for source after all Trace/Event creation is complete.
                afterSourceAction?.SourceActionCompleted(Rule, ref context);
            }
            finally
            {
                // The helper is disposed on every path, including early returns and exceptions, so
                // its scope does not outlive this call.
                scopeHelper?.Dispose();
            }
        }
    }
}
