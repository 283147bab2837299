/*
 * Records a string target as a source when the event builder produces an event for it, storing
 * that event against the same string through the context inserter.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringSourceStrategy : ISourceStrategy
    {
        private readonly IAssessContextInserter _assessContextInserter;
        private readonly SourceEventBuilder _eventBuilder;

        public StringSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // A non-string target becomes null here and is still handed to the builder, which then
            // decides whether any event is made.
            string targetStr = target as string;

            if (_eventBuilder.BuildForStringTarget(rule, targetStr, ref context) is AssessEvent sourceEvent)
            {
                _assessContextInserter.AddSource(targetStr, sourceEvent);
            }
        }
    }
}
