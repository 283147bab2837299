/*
 * Tells the data-flow trigger to cancel whenever the shared sensor init state reports header
 * checking as enabled; the context passed by reference is not read.
 */
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.Preconditions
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
