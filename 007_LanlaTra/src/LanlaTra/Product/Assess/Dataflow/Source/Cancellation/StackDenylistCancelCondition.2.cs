using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
{
    /// <summary>
    /// Performs cancelling of sources when their stack traces match an established denylist.
    /// </summary>
    public class StackDenylistCancelCondition : ISourceCancelCondition
    {
        private readonly IStackTraceCache _stackTraceCache;
        private readonly SourceRule _rule;

        public StackDenylistCancelCondition(SourceRule rule, IStackTraceCache stackTraceCache)
        {
            _rule = rule;
            _stackTraceCache = stackTraceCache;
        }
        
        /// <summary>
        /// Evaluates whether or not a source should be canceled.
        /// 
        /// Sources will be canceled if their stack trace matches
        /// their associated rule actions StackDenyList.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            // The stack trace comes through the shared cache, so several conditions on one call
            // can reuse the same capture.
            return _rule.StackDenylist.Matches(context.GetStackTrace(_stackTraceCache));
        }
    }
}
