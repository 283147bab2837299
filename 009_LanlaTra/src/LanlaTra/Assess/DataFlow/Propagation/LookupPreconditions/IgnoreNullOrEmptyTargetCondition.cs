using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Ignores null or empty strings as targets for trace propagation.
    /// </summary>
    public class IgnoreNullOrEmptyTargetCondition : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Checks if the target is a null or empty string.
        /// </summary>
        /// <param name="context">the data flow context</param>
        /// <param name="target">the target</param>
        /// <returns>whether to ignore it or not</returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // A non-string target counts as null here and so cancels propagation.
            if (string.IsNullOrEmpty(target as string) == false)
            {
                return false;
            }

            return true;
        }
    }
}
