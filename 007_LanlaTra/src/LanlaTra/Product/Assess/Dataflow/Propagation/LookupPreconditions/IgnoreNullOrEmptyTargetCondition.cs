using System;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A condition on trace lookups that will ignore string propagation events when the resulting
    /// string is empty or null.
    /// </summary>
    public class IgnoreNullOrEmptyTargetCondition : IBeforeTraceLookupCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // A non-string target turns into null through the cast and is cancelled as well.
            if (String.IsNullOrEmpty(target as string))
            {
                return true;
            }
            return false;
        }
    }
}
