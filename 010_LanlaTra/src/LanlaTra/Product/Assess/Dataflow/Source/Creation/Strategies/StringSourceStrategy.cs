/*
 * Builds a source event for a string target and records it against that string.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    public class StringSourceStrategy : ISourceStrategy
    {
        private readonly IAssessContextInserter _assessContextInserter;
        private readonly SourceEventBuilder _eventBuilder;

        public StringSourceStrategy(
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            // A non-string target reaches the builder as null. Only a null event from the builder
            // stops insertion.
            string stringValue = target as string;

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, stringValue, ref context);
            if (sourceEvent == null)
            {
                return;
            }

            _assessContextInserter.AddSource(stringValue, sourceEvent);
        }
    }
}
