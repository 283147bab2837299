using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Checks if the target is null
    /// </summary>
    public class IgnoreNullTargetCondition : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Checks the context for if the target is a null object.
        /// </summary>
        /// <param name="context">data flow context</param>
        /// <param name="target">the target object</param>
        /// <returns>whether to ignore this propagation or not.</returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Any non-null target passes, including an empty string.
            if (target is null == false)
            {
                return false;
            }

            return true;
        }
    }
}
