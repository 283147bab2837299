/*
 * Cancels source creation whenever the inserter reports that no new source event should be made.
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
            // Inverts the inserter's answer, so a false from ShouldCreateSourceEvent means cancel.
            return !_assessContextInserter.ShouldCreateSourceEvent();
        }
    }
}
