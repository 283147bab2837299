/*
 * Precondition that cancels the trigger whenever the sensor initialisation state reports header
 * checking enabled. The context is never read, so the outcome depends only on that state.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions
{
    public class CancelOnHeaderCheckingEnabled : IBeforeTriggerEvaluation
    {
        private readonly SensorsInitState _sensorsInitState;

        public CancelOnHeaderCheckingEnabled(SensorsInitState sensorsInitState)
        {
            _sensorsInitState = sensorsInitState;
        }

        public bool ShouldCancelTrigger(ref DataFlowContext context)
        {
            return _sensorsInitState.IsHeaderCheckingEnabled;
        }
    }
}
