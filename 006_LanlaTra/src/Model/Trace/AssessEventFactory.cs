using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Sensors.Model;
using System.Collections.Generic;
using LanlaTra.Model.EventCapture;
using DalteNo.Policy.Dataflow;


namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Builds AssessEvents and draws their ids from the assess context.
    /// </summary>
    public static class AssessEventFactory
    {
        public static AssessEvent CreateForPropagator(DataFlowRule rule, MethodSnapshot method, TagRanges tagRanges, List<AssessTrace> previousTraces, IAssessContext assessContext)
        {
            // The new event's id comes from the context; the rule supplies the signature, the type
            // and the descriptions.
            var create = new AssessEvent(method, assessContext.GetNewEventId(), previousTraces, rule)
            {
                TagRanges = tagRanges
            };
            // A rule Operation of NONE leaves EventProperties null.
            create.AddOperationProperty(rule.Operation);
            return create;
        }

        /// <summary>
        /// Factory method to instantiate an event for a custom-made method listener, which may not be any of the existing enums.
        /// </summary>
        /// <param name="method">Method signature</param>
        /// <param name="eventType">Type of event</param>
        /// <param name="eventTypeDescription">Event description (P2R, A-2R, etc)</param>
        /// <param name="eventSourceDescription">'This' or 'Arg', indicates that the source of propagation was one or the other.</param>
        /// <param name="eventTargetDescription">Same as above, depends on if it's a propagator or just an ordinary event</param>
        /// <returns>Event instance to use</returns>
        public static AssessEvent CreateCustomEvent(MethodSnapshot method,
            List<AssessTrace> previousTraces,
            string signature,
            SensorEventType eventType,
            string eventTypeDescription,
            string eventSourceDescription,
            string eventTargetDescription, 
            IAssessContext assessContext,
            int? eventId = null)
        {
            var info = new CustomAssessEventInfo()
            {
                MethodSignature = signature,
                AssessEventType = eventType,
                AssessEventTypeDescription = eventTypeDescription,
                AssessSourceDescription = eventSourceDescription,
                AssessTargetDescription = eventTargetDescription
            };
            // A caller-supplied eventId is used as is and no new id is drawn, so the caller must
            // keep ids unique; for example, eventId 7 gives ObjectId 7 however many ids the
            // context has handed out.
            return new AssessEvent(method, eventId ?? assessContext.GetNewEventId(), previousTraces, info);
        }

        /// <summary>
        /// Class to hold just the details needed to instantiate an AssessEvent for a non-standard method.  Don't
        /// need to use the nice interface since there's no reason to abstract object types out of this particular
        /// use case (as opposed to simpleEvents).
        /// </summary>
        class CustomAssessEventInfo : IAssessRuleInfo
        {
            public string MethodSignature { get; set; }
            public SensorEventType AssessEventType { get; set; }
            public string AssessEventTypeDescription { get; set; }
            public string AssessSourceDescription { get; set; }
            public string AssessTargetDescription { get; set; }
        }
    }
}
