/*
 * Builds AssessEvent instances for propagation rules and for custom events, taking event IDs from
 * an IEventIdProvider. Propagator events take their descriptions from the rule and also record its
 * operation. Custom events wrap the supplied strings in a private IAssessRuleInfo so they can use
 * the same constructor.
 */
using DalteNo.Model;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product;
using LanlaTra.Product.Assess;

namespace LanlaTra.Model.Trace {
	public static class AssessEventFactory {
		public static AssessEvent CreateForPropagator(
			DataflowRule rule,
			EventCapture.MethodSnapshot method,
			TagRanges tagRanges,
			System.Collections.Generic.List<AssessTrace> previousTraces,
			IEventIdProvider eventIdProvider
		) {
			// The given TagRanges instance is assigned as is, unlike the explicit-parents
			// constructor, which adds the ranges to a new instance.
			var newEvent = new AssessEvent(method, eventIdProvider.GetNewEventId(), previousTraces, rule) { TagRanges = tagRanges };
			newEvent.AddOperationProperty(rule.Operation);
			return newEvent;
		}

		public static AssessEvent CreateCustomEvent(
			EventCapture.MethodSnapshot method,
			System.Collections.Generic.List<AssessTrace> previousTraces,
			string signature,
			SensorEventType eventType,
			string eventTypeDescription,
			string eventSourceDescription,
			string eventTargetDescription,
			IEventIdProvider eventIdProvider,
			int? eventId = null
		) {
			var assessRuleInfo = new CustomAssessEventInfo() {
				MethodSignature = signature,
				AssessEventType = eventType,
				AssessEventTypeDescription = eventTypeDescription,
				AssessSourceDescription = eventSourceDescription,
				AssessTargetDescription = eventTargetDescription
			};
			
			// A supplied eventId skips the provider entirely. For example, passing 42 gives the
			// event ID 42 and GetNewEventId is not called.
			var newEventId = eventId.HasValue ? eventId.Value : eventIdProvider.GetNewEventId();

			return new AssessEvent(method, newEventId, previousTraces, assessRuleInfo);
		}
		
		/// <summary>
		/// The required init-only properties force callers to set every description field when the
		/// object is created.
		/// </summary>
		class CustomAssessEventInfo:IAssessRuleInfo {
			public required string MethodSignature { get; init; }
			public required SensorEventType AssessEventType { get; init; }
			public required string AssessEventTypeDescription { get; init; }
			public required string AssessSourceDescription { get; init; }
			public required string AssessTargetDescription { get; init; }
		}
		
	}
}
