/*
 * Creates a source event for an object target, stores the target's string form as the event's
 * returned value, and adds the target to the assess context as a source.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class UriSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder eventBuilder;
        private readonly AssessContextInserter assessContextInserter;

        public UriSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            this.eventBuilder = eventBuilder;
            this.assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // A null event means the builder created no source, so nothing is recorded.
            var assessEvent = eventBuilder.BuildForObjectTarget(rule, target, ref context);
            if (assessEvent == null)
            {
                return;
            }

            // The object itself is what gets tracked, while the event keeps its text from
            // ToString.
            assessEvent.ReturnField.Value = target.ToString();
            assessContextInserter.AddSource(target, assessEvent);
        }
    }
}
