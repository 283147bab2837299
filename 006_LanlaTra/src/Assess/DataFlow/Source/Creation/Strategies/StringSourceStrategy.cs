/*
 * Marks a string target as a source by building a string event from the rule and recording it
 * against that string. A non-string target becomes null through the as cast and is still passed to
 * the event builder, whose result decides whether anything is added.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringSourceStrategy : ISourceStrategy
    {
        private readonly AssessContextInserter _assessContextInserter;
        private readonly SourceEventBuilder _eventBuilder;

        public StringSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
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
            _assessContextInserter.AddSource(str, sourceEvent);
        }
    }
}
