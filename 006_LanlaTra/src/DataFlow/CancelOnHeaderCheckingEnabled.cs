/*
 * Cancels a trigger before evaluation whenever the shared sensor init state reports header
 * checking enabled, whatever the data-flow context holds.
 */
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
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
