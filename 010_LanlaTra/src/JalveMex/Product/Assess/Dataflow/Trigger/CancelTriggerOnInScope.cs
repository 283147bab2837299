/*
 * Tells trigger evaluation to cancel exactly when the context's WasScopedOnCallback flag is set.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions;

namespace JalveMex.Product.Assess.Dataflow.Trigger
{
    public class CancelTriggerOnInScope : IBeforeTriggerEvaluation
    {
        public bool ShouldCancelTrigger(ref DataflowContext context)
        {
            return context.WasScopedOnCallback;
        }
    }
}
