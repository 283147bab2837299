/*
 * Cancels propagation when the returned string is the very same instance as the string the method
 * was called on.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class IgnoreUnchangedStringForStringO2R : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Returns true if the instance string is returned unchanged.
        /// </summary>
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            var thisObject = context.ThisObject as string;
            var returnObject = context.ReturnObject as string;

            // Reference equality only: equal text in a new instance still propagates, and two
            // non-string values both become null and cancel.
            if (object.ReferenceEquals(thisObject, returnObject))
            {
                return true;
            }

            return false;
        }
    }
}
