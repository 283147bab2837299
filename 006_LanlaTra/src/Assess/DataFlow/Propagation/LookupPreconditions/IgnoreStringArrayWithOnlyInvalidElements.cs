/*
 * Lookup condition for string array targets: it cancels when the target is null or when every
 * element is null or empty. Any other kind of target is let through.
 */
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class IgnoreStringArrayWithOnlyInvalidElements : IBeforeTraceLookupCondition
    {
        #region Implementation of IBeforeTraceLookupCondition
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Pre condition only applies to string[] targets
            if (target == null)
            {
                // A null target cancels even though it is not a string array.
                return true;
            }
            if (!(target is string[] array))
            {
                // Targets of any other type are never cancelled here.
                return false;
            }

            for (var i = 0; i < array.Length; i++)
            {
                var s = array[i];
                if (!string.IsNullOrEmpty(s))
                {
                    return false;
                }
            }
            // Also true for an empty array, e.g. new string[0], and for { null, "" }.
            return true;
        }
        #endregion
    }
}
