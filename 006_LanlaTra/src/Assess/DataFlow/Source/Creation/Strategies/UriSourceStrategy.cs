/*
 * Marks an object as a source by building an object-level event and recording it against that
 * object. The event's return value is then overwritten with the object's ToString text, so the
 * reported value is that text form.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class UriSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public UriSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var sourceEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);
            if (sourceEvent == null)
            {
                return; // there was a sampling exception
            }

            sourceEvent.ReturnField.Value = target.ToString();
            _assessContextInserter.AddSource(target, sourceEvent);
        }
    }
}
