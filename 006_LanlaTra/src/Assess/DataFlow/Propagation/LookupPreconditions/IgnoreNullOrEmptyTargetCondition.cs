using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class IgnoreNullOrEmptyTargetCondition : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Return true if propagation should be cancelled due to string.IsNullOrEmpty(target)
        /// </summary>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // A non-string target also cancels, because the as-cast yields null.
            if (string.IsNullOrEmpty(target as string))
            {
                return true; // Target has been set to string.Empty or null
            }

            return false;
        }
    }
}
