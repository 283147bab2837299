/*
 * Records a source event for an object target and sets the event's return field value to the
 * target's ToString text. It then registers the event against the original target object.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Logging;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class UriSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public UriSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var sourceEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);

            if (sourceEvent == null)
            {
                return;
            }

            // This runs only when the builder returned an event, and it replaces whatever value
            // the builder put in the return field.
            sourceEvent.ReturnField.Value = target.ToString();
            _assessContextInserter.AddSource(target, sourceEvent);
        }
    }
}
