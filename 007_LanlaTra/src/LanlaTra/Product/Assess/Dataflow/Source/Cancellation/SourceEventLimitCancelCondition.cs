/*
 * Cancels source creation whenever the assess context inserter reports that no new source event
 * should be made. It inverts the inserter's answer so that true means cancel, which lets it serve
 * as the limit check shared by every condition that SourceCancelConditionFactory builds.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
    public class SourceEventLimitCancelCondition : ISourceCancelCondition
    {
        private readonly IAssessContextInserter _assessContextInserter;

        public SourceEventLimitCancelCondition(IAssessContextInserter assessContextInserter)
        {
            _assessContextInserter = assessContextInserter;
        }

        public bool ShouldCancelSource(ref DataflowContext context)
        {
            return !_assessContextInserter.ShouldCreateSourceEvent();
        }
    }
}
