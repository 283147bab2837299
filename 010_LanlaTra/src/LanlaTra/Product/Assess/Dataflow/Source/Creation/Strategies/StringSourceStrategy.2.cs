/*
 * Records a source event for a string target that covers it from index 0, and registers that event
 * against the same string.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Logging;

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
            // A non-string target becomes null here and goes to the builder unchecked; a null
            // event from the builder stops the call.
            var inputTarget = target as string;

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, inputTarget, ref context, indexOfTargetToCover: 0);
            if (sourceEvent == null)
            {
                return;
            }

            _assessContextInserter.AddSource(inputTarget, sourceEvent);
        }
    }
}
