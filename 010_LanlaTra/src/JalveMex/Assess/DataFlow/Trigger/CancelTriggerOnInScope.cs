using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions;

namespace JalveMex.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Cancel trigger on <see cref="DataFlowContext"/> if it was scoped on the started callback.
    /// </summary>
    public class CancelTriggerOnInScope: IBeforeTriggerEvaluation
    {
        /// <inheritdoc />
        public bool ShouldCancelTrigger(ref DataFlowContext context)
        {
            // A trigger fired inside a scoped callback is cancelled, which suppresses findings
            // while such a callback is running.
            return context.WasScopedOnCallback;
        }
    }
}
