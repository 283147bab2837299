/*
 * Records a source event for a string target covering it from index 0, like the plain string
 * strategy. Before registering the event, it copies a source name onto the event's
 * InputOriginSourceName when the context supplies one. The name is read through a return-type data
 * pointer named "sourceName".
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Logging;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringWithSourceNameStrategy : ISourceStrategy
    {
        private readonly IAssessContextInserter _assessContextInserter;
        private readonly SourceEventBuilder _eventBuilder;
        /// <summary>
        /// The pointer is built once per strategy instance and reused on every call.
        /// </summary>
        private readonly DataPointer _sourceNamePointer = new DataPointer("sourceName", DataPointerType.Return);

        public StringWithSourceNameStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var inputTarget = target as string;

            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, inputTarget, ref context, indexOfTargetToCover: 0);
            if (sourceEvent == null)
            {
                return;
            }

            // The name is set before AddSource so that the event is already complete when it is
            // registered.
            SetSourceNameIfSpecified(ref context, sourceEvent);

            _assessContextInserter.AddSource(inputTarget, sourceEvent);
        }

        private void SetSourceNameIfSpecified(ref DataFlowContext context, AssessEvent sourceEvent)
        {
            // A null value, a non-string value or an empty string leaves the event's source name
            // unset.
            object sourceNameObject = context.GetSpecifiedObject(_sourceNamePointer);
            if (sourceNameObject == null)
            {
                return;
            }
            var sourceName = sourceNameObject as string;
            if (string.IsNullOrEmpty(sourceName))
            {
                return;
            }

            sourceEvent.InputOriginSourceName = sourceName;
        }
    }
}
