/*
 * Works like a plain string source but also copies a name read from the context into the event, so
 * the origin of the tracked string can be labeled.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringWithSourceNameStrategy : ISourceStrategy
    {
        private readonly IAssessContextInserter _assessContextInserter;
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// Pointer for the named value that SetSourceNameIfSpecified fetches from the call context.
        /// </summary>
        private readonly DataPointer _sourceNamePointer = new DataPointer("sourceName", DataPointerType.Return);

        public StringWithSourceNameStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            string targetStr = target as string;

            if (_eventBuilder.BuildForStringTarget(rule, targetStr, ref context) is AssessEvent sourceEvent)
            {
                // The name is set before insertion, so the stored event already carries it.
                SetSourceNameIfSpecified(ref context, sourceEvent);
                _assessContextInserter.AddSource(targetStr, sourceEvent);
            }
        }

        private void SetSourceNameIfSpecified(ref DataFlowContext context, AssessEvent sourceEvent)
        {
            // Only a non-empty string is used; a missing, non-string or empty value leaves
            // InputOriginSourceName as the builder set it.
            if (context.GetSpecifiedObject(_sourceNamePointer) is object specifiedObj 
                && specifiedObj is string name
                && !string.IsNullOrEmpty(name))
            {
                sourceEvent.InputOriginSourceName = name;
            }
        }
    }
}
