/*
 * Cancels a source whenever the assess context inserter says no source event should be created, by
 * inverting its answer; the context argument is not used.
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
