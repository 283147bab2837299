/*
 * Records a separate source event for each element of a string-array target, each covering its
 * string from index 0. Targets that are not string arrays record nothing.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Logging;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringArraySourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public StringArraySourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var inputTarget = target as string[];
            if (inputTarget == null)
            {
                return;
            }

            // Elements are handled independently: a null event skips only that element, and an
            // empty array records nothing. Elements are passed to the builder without a null
            // check.
            for (var i = 0; i < inputTarget.Length; i++)
            {
                var value = inputTarget[i];
                var sourceEvent = _eventBuilder.BuildForStringTarget(rule, value, ref context, 0);
                if (sourceEvent == null)
                {
                    continue;
                }

                _assessContextInserter.AddSource(value, sourceEvent);
            }
        }
    }
}
