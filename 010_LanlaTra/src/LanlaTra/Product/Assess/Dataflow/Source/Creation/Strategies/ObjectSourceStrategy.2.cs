/*
 * Records a source event for an object target: the builder makes an event from the rule, target
 * and context, and the inserter registers that event against the same target object.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Logging;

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
            var assessEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);
            // A null event means the builder produced nothing, so nothing is registered.
            if (assessEvent == null)
            {
                return;
            }

            _assessContextInserter.AddSource(target, assessEvent);
        }
    }
}
