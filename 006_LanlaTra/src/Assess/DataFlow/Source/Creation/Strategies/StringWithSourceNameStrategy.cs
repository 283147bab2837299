/*
 * Marks a string target as a source the way the plain string strategy does, then fills in the
 * event's source name from an extra object the hook supplies. The name is set before insertion, so
 * the stored event already carries it.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringWithSourceNameStrategy : ISourceStrategy
    {
        private readonly AssessContextInserter _assessContextInserter;
        private readonly SourceEventBuilder _eventBuilder;
        /// <summary>
        /// Points at the hook-supplied object named "sourceName"; the same pointer is reused for
        /// every call.
        /// </summary>
        private readonly DataPointer _sourceNamePointer = new DataPointer("sourceName", DataPointerType.SpecifiedObject);

        public StringWithSourceNameStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
            _eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var str = target as string;
            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, str, ref context);
            if (sourceEvent == null)
            {
                return; // there was a sampling exception
            }
            SetSourceNameIfSpecified(ref context, sourceEvent);
            _assessContextInserter.AddSource(str, sourceEvent);
        }

        private void SetSourceNameIfSpecified(ref DataFlowContext context, AssessEvent sourceEvent)
        {
            // A missing object, a non-string object and an empty string all leave the event's
            // source name as the builder set it.
            var sourceName = context.GetSpecifiedObject(_sourceNamePointer);
            if (sourceName == null)
            {
                return;
            }
            var sourceNameString = sourceName as string;
            if (string.IsNullOrEmpty(sourceNameString))
            {
                return;
            }
            sourceEvent.InputOriginSourceName = sourceNameString;
        }
    }
}
