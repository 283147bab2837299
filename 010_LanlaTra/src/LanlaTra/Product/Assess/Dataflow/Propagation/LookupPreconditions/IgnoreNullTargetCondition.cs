/*
 * Cancels propagation only when the target is a null reference; any object, including an empty
 * string, lets it proceed.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class IgnoreNullTargetCondition : IBeforeTraceLookupCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            return target == null;
        }
    }
}
