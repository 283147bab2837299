using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions
{
    public interface IBeforeTriggerEvaluation
    {
        /// <summary>
        /// Context is passed by ref, so an implementation can change the caller's DataflowContext.
        /// </summary>
        bool ShouldCancelTrigger(ref DataflowContext context);
    }

}
