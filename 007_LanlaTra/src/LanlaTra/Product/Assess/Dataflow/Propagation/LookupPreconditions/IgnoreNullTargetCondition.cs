using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A trace lookup condition that will ignore propagation events when the target is null.
    /// </summary>
    public class IgnoreNullTargetCondition : IBeforeTraceLookupCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Any non-null target passes, whatever its type.
            return target == null;
        }
    }
}
