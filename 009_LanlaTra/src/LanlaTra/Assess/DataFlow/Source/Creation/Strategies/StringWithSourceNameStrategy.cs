/*
 * Creates a source trace for a string result and, when the call also yields a non-empty source
 * name, records that name on the event as its input origin. The event is built first; only if the
 * builder returns one is the string added to the assess context as a new source, with the name
 * already set.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringWithSourceNameStrategy : ISourceStrategy
    {
        /// <summary>
        /// Fixed pointer, created once per strategy, used to fetch the source name from each call's
        /// context.
        /// </summary>
        private readonly DataPointer sourceNameDataPointer = new DataPointer("sourceName", DataPointerType.Return);
        private readonly AssessContextInserter assessContextInserter;
        private readonly SourceEventBuilder eventBuilder;

        public StringWithSourceNameStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            this.assessContextInserter = assessContextInserter;
            this.eventBuilder = eventBuilder;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // A target that is not a string becomes null here and is passed on as null.
            var stringTarget = target as string;

            var assessEvent = eventBuilder.BuildForStringTarget(rule, stringTarget, ref context);
            if (assessEvent == null)
            {
                return;
            }

            // The name is set before AddSource so the stored event already carries it.
            SetInputOriginNameIfOneExists(ref context, assessEvent);
            assessContextInserter.AddSource(stringTarget, assessEvent);
        }

        private void SetInputOriginNameIfOneExists(ref DataFlowContext context, AssessEvent assessEvent)
        {
            var sourceNameValue = context.GetSpecifiedObject(sourceNameDataPointer);
            var sourceName = sourceNameValue as string;
            // A null, non-string or empty value leaves InputOriginSourceName as the builder set
            // it.
            if (string.IsNullOrEmpty(sourceName))
            {
                return;
            }

            assessEvent.InputOriginSourceName = sourceName;
        }
    }
}
