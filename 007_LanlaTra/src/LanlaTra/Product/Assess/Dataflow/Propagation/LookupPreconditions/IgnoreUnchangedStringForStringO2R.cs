using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A condition on trace lookups for propagation rule of the form
    /// <code>
    /// string.Method() -> string
    /// </code>
    /// Such that if the return value is the same object as the object on which
    /// the method was called, then it will ignore the trace lookup.
    /// </summary>
    public class IgnoreUnchangedStringForStringO2R : IBeforeTraceLookupCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            var thisString = context.ThisObject as string;
            var returnString = context.ReturnObject as string;
            // Also true when both are null or neither is a string, so those events are cancelled
            // too.
            if (ReferenceEquals(thisString, returnString))
            {
                return true;
            }
            return false;
        }
    }
}
