/*
 * Cancels propagation when the method returns the same string instance it received at one
 * configured parameter position.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class IgnoreUnchangedStringForStringP2R : IBeforeTraceLookupCondition
    {
        private readonly int _parameterIndex;
        public IgnoreUnchangedStringForStringP2R(int parameterIndex)
        {
            _parameterIndex = parameterIndex;
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            // thisObject here holds the parameter at _parameterIndex; reference equality means
            // equal text in a new string still propagates, while two non-strings both read as null
            // and cancel.
            var thisObject = context.ParamArray[_parameterIndex] as string;
            var returnObject = context.ReturnObject as string;

            if (object.ReferenceEquals(thisObject, returnObject))
            {
                return true;
            }

            return false;
        }
    }

}
