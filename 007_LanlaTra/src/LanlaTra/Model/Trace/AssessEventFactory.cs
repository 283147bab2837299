using System.Collections.Generic;
using DalteNo.Model;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Product.Assess;

namespace LanlaTra.Model.Trace
{
    // this is static instead of DI, because creating the factories is bulky--lots of interfaces to deal with.
    public static class AssessEventFactory
    {
        /// <summary>
        /// Create a constructed assess-event nexus, used by a propagator.
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="method"></param>
        /// <param name="tagRanges"></param>
        /// <param name="previousTraces"></param>
        /// <param name="eventIdProvider"></param>
        /// <returns></returns>
        public static AssessEvent CreateForPropagator(
            DataflowRule rule,
            MethodSnapshot method,
            TagRanges tagRanges,
            List<AssessTrace> previousTraces,
            IEventIdProvider eventIdProvider)
        {
            // note: if the TagRanges is not applied here,
            // all the sources will show up as if they have no markers in the source file
            var evt = new AssessEvent(method, eventIdProvider.GetNewEventId(), previousTraces, rule)
            {
                TagRanges = tagRanges
            };

            // Adds the "operation" property from the rule unless the operation is SETUP.
            evt.AddOperationProperty(rule.Operation);

            return evt;
        }

        /// <summary>
        /// Create a new custom <see cref="AssessEvent"/>.
        /// </summary>
        /// <param name="method">The method snapshot being used to create the event.</param>
        /// <param name="previousTraces">Previous traces for parent span IDs.</param>
        /// <param name="signature">The method signature.</param>
        /// <param name="eventType">The assess event type.</param>
        /// <param name="eventTypeDescription">The assess event type description.</param>
        /// <param name="eventSourceDescription">The assess event source description.</param>
        /// <param name="eventTargetDescription">The assess event target description.</param>
        /// <param name="eventIdProvider">The event ID provider.</param>
        /// <param name="eventId">The optional event ID.</param>
        /// <returns></returns>
        public static AssessEvent CreateCustomEvent(
            MethodSnapshot method,
            List<AssessTrace> previousTraces,
            string signature,
            SensorEventType eventType,
            string eventTypeDescription,
            string eventSourceDescription,
            string eventTargetDescription,
            IEventIdProvider eventIdProvider,
            int? eventId = null)
        {
            var assessInfo = new CustomAssessEventInfo
            {
                MethodSignature = signature,
                AssessEventType = eventType,
                AssessEventTypeDescription = eventTypeDescription,
                AssessSourceDescription = eventSourceDescription,
                AssessTargetDescription = eventTargetDescription
            };
            // A supplied eventId is used as is, and the provider is only asked for a new ID when
            // none is given, so no provider ID is consumed.
            var id = eventId is { } val ? val : eventIdProvider.GetNewEventId();
            return new AssessEvent(method, id, previousTraces, assessInfo);
        }

        /// <summary>
        /// Adapts loose description strings to IAssessRuleInfo so the propagator constructor can be
        /// reused.
        /// </summary>
        private class CustomAssessEventInfo : IAssessRuleInfo
        {
            public required string MethodSignature { get; init; }
            public required SensorEventType AssessEventType { get; init; }
            public required string AssessEventTypeDescription { get; init; }
            public required string AssessSourceDescription { get; init; }
            public required string AssessTargetDescription { get; init; }
        }
    }
}
