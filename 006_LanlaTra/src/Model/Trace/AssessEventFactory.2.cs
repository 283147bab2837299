/*
 * Builds AssessEvents for source, trigger and propagator rules and for custom events, drawing each
 * id from the assess context unless a custom id is supplied. Source events have no parent traces
 * and record their origin type and name. Trigger and propagator events link to the previous
 * traces. Propagator events also take the computed tag ranges and the rule's operation property.
 */
using DalteNo.Policy;
using LanlaTra.Model.EventCapture;
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    public static class AssessEventFactory
    {
        public static AssessEvent CreateForSource(SourceRule sourceRule, MethodSnapshot method, IAssessContext assessContext)
        {
            // Passing null traces leaves ParentObjectIds null, and an empty source name is stored
            // as null.
            return new AssessEvent(method, assessContext.GetNewEventId(), null, sourceRule)
            {
                InputOriginSourceType = sourceRule.SourceType,
                InputOriginSourceName = string.IsNullOrEmpty(sourceRule.SourceName) ? null : sourceRule.SourceName
            };
        }
        public static AssessEvent CreateForTrigger(TriggerRule triggerRule, MethodSnapshot method, List<AssessTrace> previousTraces, IAssessContext assessContext)
        {
            return new AssessEvent(method, assessContext.GetNewEventId(), previousTraces, triggerRule);
        }
        public static AssessEvent CreateForPropagator(DataFlowRule rule, MethodSnapshot method, TagRanges tagRanges, List<AssessTrace> previousTraces, IAssessContext assessContext)
        {
            var assessEvent = new AssessEvent(method, assessContext.GetNewEventId(), previousTraces, rule)
            {
                TagRanges = tagRanges,
            };

            // An Unknown operation adds no property.
            assessEvent.AddOperationProperty(rule.Operation);

            return assessEvent;
        }

        /// <summary>
        /// Carries caller-supplied descriptions into the constructor that expects rule info.
        /// </summary>
        private class CustomAssessEventInfo : IAssessRuleInfo
        {
            public string MethodSignature { get; set; }
            public SensorEventType AssessEventType { get; set; }
            public string AssessEventTypeDescription { get; set; }
            public string AssessSourceDescription { get; set; }
            public string AssessTargetDescription { get; set; }
        }
        public static AssessEvent CreateCustomEvent(MethodSnapshot method, List<AssessTrace> previousTraces, string signature, 
            SensorEventType eventType,
            string eventTypeDescription, 
            string eventSourceDescription, 
            string eventTargetDescription, 
            IAssessContext assessContext, 
            int? eventId = null)
        {
            var assessEventInfo = new CustomAssessEventInfo()
            {
                MethodSignature = signature,
                AssessEventType = eventType,
                AssessEventTypeDescription = eventTypeDescription,
                AssessSourceDescription = eventSourceDescription,
                AssessTargetDescription = eventTargetDescription,
            };
                        
            // A supplied id is used as given and the context is not asked, so no new id is drawn.
            long newEventId = eventId.HasValue ? eventId.Value : assessContext.GetNewEventId();
            return new AssessEvent(method, newEventId, previousTraces, assessEventInfo);
        }
    }
}
