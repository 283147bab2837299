using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// If we are tracing from a string argument then the prospective return value is a string
    /// and the argument and return are the same string, then we don't end up passing anything
    /// to <see cref="LanlaTra.Assess.DataFlow.Propagation.Updates.TraceUpdatePlan"/>,
    /// and return true to cancel trace propagation.
    /// </summary>
    public class IgnoreUnchangedStringForStringP2R : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// the parameter index
        /// </summary>
        private readonly int parameterIndex;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parameterIndex">the index for the parameter that we're going to inspect</param>
        // N.B. Parameter index is going to remain relevant forever because we have "overloaded" sinks that only accept
        // string from their param array
        public IgnoreUnchangedStringForStringP2R(int parameterIndex)
        {
            this.parameterIndex = parameterIndex;
        }

        /// <summary>
        /// Tests the incoming data flow context.
        /// </summary>
        /// <param name="context">the data flow context</param>
        /// <param name="target">the target</param>
        /// <returns>true if the string parameter is the same as the return,
        /// false otherwise</returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Throws if the stored index is outside the call's parameter array, so it must come
            // from the rule's own parameter list.
            var parameterString = context.ParamArray[this.parameterIndex] as string;
            var returnString = context.ReturnObject as string;

            // As with the object check, two non-string values both become null and cancel.
            if (object.ReferenceEquals(parameterString, returnString))
            {
                // pretty self-explanatory, but it helps to know why we cancel this propagation.
                // N.B. STRING-SPECIFIC BEHAVIOR: Because strings are immutable, O2R snapshotting may
                // occasionally capture the pointer to the string after the method call, which can lead
                // to the O2R object check passing.
                // Consider `object.Equals(object)`: `_result = string.Equals(this as string, obj as string);`
                return true;
            }

            return false;
        }
    }
}
