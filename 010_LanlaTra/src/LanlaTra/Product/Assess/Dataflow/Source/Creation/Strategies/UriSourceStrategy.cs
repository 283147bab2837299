/*
 * Builds an object source event and stores the target's string form as the event's return value.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    public class UriSourceStrategy : ISourceStrategy
    {
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;

        public UriSourceStrategy(
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            // Returns early when the builder gives no event, so the target is only read after a
            // non-null event.
            AssessEvent sourceEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);
            if (sourceEvent == null)
            {
                return;
            }

            // This overwrites whatever return value the builder set with the target's ToString
            // result.
            sourceEvent.ReturnField.Value = target.ToString();
            _assessContextInserter.AddSource(target, sourceEvent);
        }
    }
}
