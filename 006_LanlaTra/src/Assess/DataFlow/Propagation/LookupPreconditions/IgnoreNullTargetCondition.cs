using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class IgnoreNullTargetCondition : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Return true if propagation should be cancelled due to target == null
        /// </summary>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Used for targets that are neither string nor string[].
            if (target == null)
            {
                return true;
            }

            return false;
        }
    }
}
