using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A condition on trace lookups for propagation rule of the form
    /// <code>
    /// string.Method(string) -> string
    /// </code>
    /// Such that if the return value is the same object as the object on which
    /// the method was called, then it will ignore the trace lookup.
    /// </summary>
    public class IgnoreUnchangedStringForStringP2R : IBeforeTraceLookupCondition
    {
        private readonly int _parameterIndex;

        /// <summary>
        /// Constructs the condition with the index of the string parameter specified in
        /// the propagation rule.
        /// </summary>
        /// <param name="parameterIndex">Index of the string parameter.</param>
        public IgnoreUnchangedStringForStringP2R(int parameterIndex)
        {
            _parameterIndex = parameterIndex;
        }
        
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Throws if the index is out of range for the call's arguments; the factory only
            // creates this with indexes of string parameters from the rule.
            var parameterString = context.ParamArray[_parameterIndex] as string;
            var returnString = context.ReturnObject as string;
            // Cancels when the method handed back the same instance as the argument, as when a
            // concatenation with an empty string returns the other operand unchanged.
            if (ReferenceEquals(parameterString, returnString))
            {
                return true;
            }
            return false;
        }
    }
}
