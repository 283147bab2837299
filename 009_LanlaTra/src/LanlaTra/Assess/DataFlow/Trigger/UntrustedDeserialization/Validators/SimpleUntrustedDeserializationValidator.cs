/*
 * A base for validators whose verdict depends only on the object. The context-taking IsSafe
 * ignores data-flow and tracking state and forwards to the abstract single-argument IsSafe.
 */
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators {
	public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator {

		public abstract bool CanValidate(System.Type thisObjectType);

		public abstract bool IsSafe(object thisObject);

		public bool IsSafe(object thisObject, ref DataFlowContext context, ref Tracking.TrackingContext tracking) {
			return IsSafe(thisObject);
		}
	}
}
