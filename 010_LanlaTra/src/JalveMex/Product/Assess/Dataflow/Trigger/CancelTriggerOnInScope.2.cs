/*
 * Cancels a trigger whenever the data flow context reports that its callback ran while scoped.
 */
namespace JalveMex.Product.Assess.DataFlow.Trigger
{
    using Sensors.Instrumentation;
    using Sensors.Product.Assess.DataFlow.Trigger.Preconditions;

    public class CancelTriggerOnInScope : IBeforeTriggerEvaluation
    {
        public bool ShouldCancelTrigger(ref DataFlowContext context)
        {
            return context.WasScopedOnCallback;
        }
    }
}
