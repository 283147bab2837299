/*
 * Cancels a source whenever the assess context inserter reports that no more source events should
 * be created; the data flow context itself is not consulted.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
{
    public class SourceEventLimitCancelCondition : ISourceCancelCondition
    {
        private readonly IAssessContextInserter _assessContextInserter;

        public SourceEventLimitCancelCondition(IAssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
        }

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            return !_assessContextInserter.ShouldCreateSourceEvent();
        }
    }
}
