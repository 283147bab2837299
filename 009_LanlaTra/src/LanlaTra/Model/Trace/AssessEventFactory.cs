/*
 * Builds AssessEvent objects in two ways: from a dataflow rule, or from separate descriptive
 * values wrapped in a private adapter. Both ways end in the AssessEvent constructor that takes
 * IAssessRuleInfo. Event ids come from the assess context unless the caller supplies one.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.Model;
using LanlaTra.Model.EventCapture;
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    public static class AssessEventFactory
    {
        public static AssessEvent CreateForPropagator(DataFlowRule rule, MethodSnapshot method, TagRanges tagRanges,
            List<AssessTrace> previousTraces, IAssessContext assessContext)
        {
            // The rule is passed as the IAssessRuleInfo, so its signature and descriptions fill
            // the event. Tag ranges are set through the initializer after the constructor has run.
            var assessEvent = new AssessEvent(method, assessContext.GetNewEventId(), previousTraces, rule)
            {
                TagRanges = tagRanges
            };

            // Records the rule's operation under the "operation" key of EventProperties. When the
            // operation is empty or None, EventProperties stays as it was, possibly null.
            assessEvent.AddOperationProperty(rule.Operation);
            return assessEvent;
        }

        /// <summary>
        /// Lets loose strings and an event type satisfy IAssessRuleInfo, so custom events use the
        /// same constructor as rule-driven ones.
        /// </summary>
        private class AssessEventDataAdapter : IAssessRuleInfo
        {
            public string MethodSignature { get; set; }
            public SensorEventType AssessEventType { get; set; }
            public string AssessEventTypeDescription { get;set; }
            public string AssessSourceDescription { get;set; }
            public string AssessTargetDescription { get;set; }
        }

        public static AssessEvent CreateCustomEvent(MethodSnapshot method, List<AssessTrace> previousTraces, string signature, SensorEventType eventType,
            string eventTypeDescription, string eventSourceDescription, string eventTargetDescription,
            IAssessContext assessContext, int? eventId = null)
        {
            var assessData = new AssessEventDataAdapter
            {
                MethodSignature = signature, AssessEventType = eventType,
                AssessEventTypeDescription = eventTypeDescription,
                AssessSourceDescription = eventSourceDescription,
                AssessTargetDescription = eventTargetDescription
            };

            // A supplied int id is widened to long and used as is. Only when it is null is a fresh
            // id drawn from the context.
            var id = eventId ?? assessContext.GetNewEventId();

            return new AssessEvent(method, id, previousTraces, assessData);
        }
    }
}
