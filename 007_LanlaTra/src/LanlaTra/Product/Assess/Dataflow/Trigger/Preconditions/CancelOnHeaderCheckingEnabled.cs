/*
 * Cancels a trigger whenever the sensor init state reports header checking as enabled. The
 * dataflow context is ignored, so every trigger using this check gets the same answer.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions
{
    public class CancelOnHeaderCheckingEnabled : IBeforeTriggerEvaluation
    {
        private readonly SensorsInitState _sensorsInitState;

        public CancelOnHeaderCheckingEnabled(SensorsInitState sensorsInitState)
        {
            _sensorsInitState = sensorsInitState;
        }

        public bool ShouldCancelTrigger(ref DataflowContext context)
        {
            return _sensorsInitState.IsHeaderCheckingEnabled;
        }
    }
}
