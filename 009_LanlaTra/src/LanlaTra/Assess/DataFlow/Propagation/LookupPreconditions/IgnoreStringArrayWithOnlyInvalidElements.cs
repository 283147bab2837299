using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Ignores string arrays where every element in the array
    /// is either a null or an empty string.
    /// </summary>
    public class IgnoreStringArrayWithOnlyInvalidElements : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// If the target is null, or it is a string array whose elements
        /// are all null or empty, this test will pass, hiding
        /// the trace. Every other case the test will fail.
        /// </summary>
        /// <param name="context">data flow context</param>
        /// <param name="target">the target</param>
        /// <returns>false if there are any non-null, non-empty entries in the row or the target is not a string array, true otherwise</returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // A null target cancels; a non-array target never cancels here.
            if (target is null)
            {
                return true;
            }

            // Only an exact string[] is inspected; an empty array has no valid element and so
            // cancels.
            if (target is string[] arr)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    if (string.IsNullOrEmpty(arr[i]) == false)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }
    }
}
