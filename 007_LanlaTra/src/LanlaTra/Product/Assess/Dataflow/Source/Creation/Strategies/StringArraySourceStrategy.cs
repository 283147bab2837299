/*
 * Turns each element of a string array target into its own source, so every string in the array is
 * tracked separately.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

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
            // A null or non-array target fails the pattern and is ignored.
            if (!(target is string[] strings))
                return;

            for (int index = 0; index < strings.Length; index++)
            {
                var currentString = strings[index];

                // Elements are passed as they are, including null ones. The builder decides for
                // each element whether an event is made, and a skipped element does not stop the
                // loop.
                AssessEvent sourceEvent = _eventBuilder.BuildForStringTarget(rule, currentString, ref context);

                if (sourceEvent != null)
                {
                    _assessContextInserter.AddSource(currentString, sourceEvent);
                }
            }
        }
    }
}
