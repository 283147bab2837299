/*
 * Marks an arbitrary object as an untrusted source by building one object-level event from the
 * rule and recording it against the object itself. When the builder returns null nothing is added,
 * and the object stays untracked for later propagation lookups.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class ObjectSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;

        public ObjectSourceStrategy(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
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

            _assessContextInserter.AddSource(target, sourceEvent);
        }
    }
}
