using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Condition for trace lookups that will ignore string propagation events when the resulting
    /// string array with only null or empty elements.
    /// </summary>
    public class IgnoreStringArrayWithOnlyInvalidElements : IBeforeTraceLookupCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // A null array is cancelled, but a non-array target is let through below.
            if (target == null)
            {
                return true;
            }
            var targetStringArray = target as string[];
            if (targetStringArray == null)
            {
                return false;
            }
            // An empty array reaches the final return and is cancelled.
            for (int i = 0; i < targetStringArray.Length; i++)
            {
                if (string.IsNullOrEmpty(targetStringArray[i]))
                {
                    continue;
                }
                return false;
            }
            return true;
        }
    }
}
