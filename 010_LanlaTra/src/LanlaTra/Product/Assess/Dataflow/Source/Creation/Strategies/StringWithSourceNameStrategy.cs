/*
 * Records a string source and, when the call supplies one, copies a source name onto the event.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    public class StringWithSourceNameStrategy : ISourceStrategy
    {
        private readonly IAssessContextInserter _assessContextInserter;
        private readonly SourceEventBuilder _eventBuilder;
        /// <summary>
        /// Pointer resolved against each call's context to fetch the optional source name.
        /// </summary>
        private readonly DataPointer _sourceNamePointer = new DataPointer("sourceName", DataPointerType.Return);

        public StringWithSourceNameStrategy(
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            string value = target as string;

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, value, ref context);
            if (sourceEvent == null)
            {
                return;
            }

            // The name is set before insertion, so the recorded event already carries it.
            SetSourceNameIfSpecified(ref context, sourceEvent);
            _assessContextInserter.AddSource(value, sourceEvent);
        }

        /// <summary>
        /// The name is left unset when the resolved value is null, not a string, or empty. For
        /// example, an int value or "" changes nothing.
        /// </summary>
        private void SetSourceNameIfSpecified(ref DataflowContext context, AssessEvent sourceEvent)
        {
            object sourceName = context.GetSpecifiedObject(_sourceNamePointer);
            if (sourceName == null)
            {
                return;
            }

            if (!(sourceName is string sourceNameString))
            {
                return;
            }

            if (string.IsNullOrEmpty(sourceNameString))
            {
                return;
            }

            sourceEvent.InputOriginSourceName = sourceNameString;
        }
    }
}
