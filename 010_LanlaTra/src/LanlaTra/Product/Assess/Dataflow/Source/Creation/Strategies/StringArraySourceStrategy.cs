using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    /// <summary>
    /// Records each element of a string array as its own source.
    /// </summary>
    public class StringArraySourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public StringArraySourceStrategy(
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            if (!(target is string[] value))
            {
                return;
            }

            // Elements are handled one at a time, and an element whose event is null is skipped
            // without stopping the rest. Null elements reach the builder as they are.
            for (int i = 0; i < value.Length; i++)
            {
                string valuePiece = value[i];
                var sourceEvent = _eventBuilder.BuildForStringTarget(rule, valuePiece, ref context);
                if (sourceEvent == null)
                {
                    continue;
                }

                _assessContextInserter.AddSource(valuePiece, sourceEvent);
            }
        }
    }
}
