using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions
{
    public interface IBeforeTriggerEvaluation
    {
        /// <summary>
        /// Context is passed by ref, so an implementation can change the caller's DataFlowContext.
        /// </summary>
        bool ShouldCancelTrigger(ref DataFlowContext context);
    }

}
