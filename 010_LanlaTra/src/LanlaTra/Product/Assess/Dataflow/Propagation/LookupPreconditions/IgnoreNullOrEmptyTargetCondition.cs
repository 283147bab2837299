/*
 * Cancels propagation when the target is null, an empty string, or not a string at all, since
 * non-strings cast to null here.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class IgnoreNullOrEmptyTargetCondition : IBeforeTraceLookupCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            return string.IsNullOrEmpty(target as string);
        }
    }
}
