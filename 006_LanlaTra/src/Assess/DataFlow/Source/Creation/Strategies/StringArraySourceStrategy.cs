/*
 * Marks each element of a string array as its own source, building one string event per element
 * and recording it against that element. The array itself is not added and non-array targets are
 * ignored. An element whose event cannot be built is skipped while the rest are still processed.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class StringArraySourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public StringArraySourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            if (!(target is string[] strings))
            {
                return;
            }

            for (var i = 0; i < strings.Length; i++)
            {
                var s = strings[i];

                var sourceString = _eventBuilder.BuildForStringTarget(rule, s, ref context);
                if (sourceString != null)
                {
                    _assessContextInserter.AddSource(s, sourceString);
                }
            }
        }
    }
}
