/*
 * Builds a source event for a target of any type and records it against that object.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    public class ObjectSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public ObjectSourceStrategy(
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            // The builder decides whether an event exists; a null event means nothing is recorded.
            var sourceEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);
            if (sourceEvent == null)
            {
                return;
            }

            // The event is keyed by the target object itself, so later lookups must use that same
            // instance.
            _assessContextInserter.AddSource(target, sourceEvent);
        }
    }
}
