using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// If the this object is a string and the prospective return value is a string
    /// and the object hasn't changed, return true to hide propagation.
    /// </summary>
    public class IgnoreUnchangedStringForStringO2R : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Tests the incoming data flow context.
        /// </summary>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            var thisString = context.ThisObject as string;
            var returnString = context.ReturnObject as string;

            // Also true when neither object is a string, since both casts give null; such
            // propagations are cancelled as well.
            if (object.ReferenceEquals(thisString, returnString))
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
