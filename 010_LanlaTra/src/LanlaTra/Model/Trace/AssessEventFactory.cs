/*
 * Builds AssessEvent instances, each with an event id and the earlier traces it continues.
 * Propagator events carry the dataflow rule itself, its tag ranges and its operation. Custom
 * events wrap a caller-supplied signature, type and descriptions in a private rule-info object, so
 * both kinds reach an AssessEvent constructor with an IAssessRuleInfo-style rule.
 */
using System.Collections.Generic;
using DalteNo.Model;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Product.Assess;
using JetBrains.Annotations;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// constructor suffix list matching the enum name
    /// propagator=DataflowRule,
    /// source=ReceivedInput,
    /// sink=UnsafeInvoke,
    /// sanitizer=Sanitizer
    /// </summary>
    public static class AssessEventFactory
    {
        /// <summary>
        /// Asks the provider for a fresh id on every call. Tag ranges are set right after
        /// construction, and then the rule's operation is attached as a property.
        /// </summary>
        public static AssessEvent CreateForPropagator(
            DataflowRule rule,
            [NotNull] MethodSnapshot method,
            [CanBeNull] TagRanges tagRanges,
            [CanBeNull] List<AssessTrace> previousTraces,
            IEventIdProvider eventIdProvider
        )
        {
            var assessEvent = new AssessEvent(method, eventIdProvider.GetNewEventId(), previousTraces, rule)
            {
                TagRanges = tagRanges,
            };
            assessEvent.AddOperationProperty(rule.Operation);
            return assessEvent;
        }

        /// <summary>
        /// When eventId is given it is used as is and the provider is not asked, so a caller can
        /// pin an id such as 7; otherwise a new id is drawn from the provider.
        /// </summary>
        public static AssessEvent CreateCustomEvent(
            [NotNull] MethodSnapshot method,
            [CanBeNull] List<AssessTrace> previousTraces,
            string signature,
            SensorEventType eventType,
            string eventTypeDescription,
            string eventSourceDescription,
            string eventTargetDescription,
            IEventIdProvider eventIdProvider,
            int? eventId = null
        )
        {
            var customEvent = new CustomAssessEventInfo
            {
                MethodSignature = signature,
                AssessEventType = eventType,
                AssessEventTypeDescription = eventTypeDescription,
                AssessSourceDescription = eventSourceDescription,
                AssessTargetDescription = eventTargetDescription
            };
            // new logger doesn't need the eventId,only regression tests and older loggers need it
            var eventIdCorrected = eventId != null ? eventId.GetValueOrDefault() : eventIdProvider.GetNewEventId();
            return new AssessEvent(method, eventIdCorrected, previousTraces, customEvent);
        }

        /// <summary>
        /// Minimal rule info for events built from caller-supplied values; every property is
        /// required, so each must be set in the object initializer.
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
