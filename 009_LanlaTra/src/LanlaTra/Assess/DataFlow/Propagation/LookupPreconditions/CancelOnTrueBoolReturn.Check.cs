using LanlaTra.Instrumentation;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public partial class CancelOnTrueBoolReturn
    {
        /// <summary>
        /// Cancels only when the method returned a boolean true. Any other return, including null,
        /// lets propagation continue.
        /// </summary>
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            return context.ReturnObject is bool returnValue && returnValue;
        }
    }
}
