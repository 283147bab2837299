/*
 * Records a source for a whole object target. The event builder decides whether an event is made,
 * and only a built event is stored against the target through the context inserter.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class ObjectSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public ObjectSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
           _eventBuilder = eventBuilder;
           _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // A null from the builder fails the type pattern, so nothing is added.
            if (_eventBuilder.BuildForObjectTarget(rule, target, ref context) is AssessEvent sourceEvent)
            {
                _assessContextInserter.AddSource(target, sourceEvent);
            }
        }
    }
}
