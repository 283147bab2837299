/*
 * Cancels a source when the call's stack trace, fetched through the shared stack trace cache,
 * matches the rule's stack denylist; the rule supplies the patterns and the context supplies the
 * stack.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
	public class StackDenylistCancelCondition : ISourceCancelCondition
	{
		private readonly IStackTraceCache _stackTraceCache;
		private readonly SourceRule _rule;

		public StackDenylistCancelCondition(SourceRule rule, IStackTraceCache stackTraceCache)
		{
			_rule = rule;
			_stackTraceCache = stackTraceCache;
		}

		public bool ShouldCancelSource(ref DataflowContext context)
		{
			return _rule.StackDenylist.Matches(context.GetStackTrace(_stackTraceCache));
		}
	}
}
