using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class CancelOnFalseBoolReturn : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Cancels only when the method returned a boolean false. Any other return, including null,
        /// lets propagation continue.
        /// </summary>
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            // see if we returned false from the method, don't require target to not be null
            if (context.ReturnObject is bool returnValue)
            {
                if (returnValue == false)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
