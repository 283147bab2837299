using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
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
            if (_eventBuilder.BuildForObjectTarget(rule, target, ref context) is AssessEvent sourceEvent)
            {   
                // It appears that the TraceEvent indexer will overwrite the return field value with the arguments-1
                // because
                //  1) this rule is a read with WhereClause() 
                //  2) this rule only has one argument rule
                //  3) the ReturnField is not explicitly set elsewhere.
                // I decided to explicitly set the ReturnField in this rule in case the indexer changes
                // to not process where ClauseWithArguments rules after this logic.  If this change does
                // happen, the WHERE clause in the UI will disappear.
                sourceEvent.ReturnField.Value = target.ToString();

                // The source is keyed by the original target object, not by its string form.
                _assessContextInserter.AddSource(target, sourceEvent);
            }
        }
    }
}
