/*
 * Records one captured event in a taint trace. It holds the method snapshot it came from, its own
 * id, the ids of the top events of the traces that led to it, the rule's descriptive strings and
 * the tag ranges it carries. The descriptive fields and ids are fixed in the two constructors,
 * which fill the same fields from either rule info or explicit values. TagRanges, EventProperties,
 * origin details and supplemental data can be set afterwards. EventProperties and SupplementalData
 * are only allocated when first needed.
 */
using LanlaTra.Model.EventCapture;
using System.Collections.Generic;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Model.Trace
{
    public class AssessEvent
    {
        private MethodSnapshot _method;
        /// <summary>
        /// Allocated by the SupplementalData getter on first access, so events without extra data
        /// carry no dictionary.
        /// </summary>
        private Dictionary<string, object> _supplementalData; // these are tags that are nice-to-have that we can add whenever we can

        // aliased properties (for eventtrace conveniennce)
        public SensorClrObject ThisObject { get { return _method.This; } }
        public SensorClrObject[] Args { get { return _method.Args; } }
        public SensorClrObject ReturnField { get { return _method.Return; } }
        public long TimeInUtcTicks { get { return _method.TimeInUtcTicks; } }
        public string[] Stack { get { return _method.Stack; } }

        public string Signature { get; }
        public SensorEventType EventType { get; }
        public string EventTypeDescription { get; }
        public string SourceDescription { get; }
        public string TargetDescription { get; }
        /// <summary>
        /// Other events reference this value through their ParentObjectIds.
        /// </summary>
        public long ObjectId { get; private set; }
        public long[] ParentObjectIds { get; private set; }
        
        public TagRanges TagRanges { get; set; }
        public Dictionary<string, string> EventProperties { get; set; }

        public InputOriginSourceType InputOriginSourceType { get; set; }
        public string InputOriginSourceName { get; set; }

        public Dictionary<string, object> SupplementalData
        {
            get
            {
                if (_supplementalData == null)
                    _supplementalData = new Dictionary<string, object>();
                return _supplementalData;
            }
        }

        /// <summary>
        /// Copies the descriptive strings from the rule info once, so later changes to the rule
        /// object do not affect this event.
        /// </summary>
        public AssessEvent(MethodSnapshot method, long objectId, List<AssessTrace> previousTraces, IAssessRuleInfo eventDescription)
        {
            _method = method;
            ObjectId = objectId;
            EventTypeDescription = eventDescription.AssessEventTypeDescription;
            EventType = eventDescription.AssessEventType;
            Signature = eventDescription.MethodSignature;
            SourceDescription = eventDescription.AssessSourceDescription;
            TargetDescription = eventDescription.AssessTargetDescription;
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }

        public AssessEvent(MethodSnapshot method, 
            long objectId, 
            List<AssessTrace> previousTraces,
            string eventTypeDescription,
            SensorEventType eventType,
            string signature,
            string sourceDescription,
            string targetDescription)
        {
            _method = method;
            ObjectId = objectId;
            EventTypeDescription = eventTypeDescription;
            EventType = eventType;
            Signature = signature;
            SourceDescription = sourceDescription;
            TargetDescription = targetDescription;
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }

        public void AddOperationProperty(OperationType operationType)
        {
            // Unknown maps to no operation, so no "operation" entry is added.
            if (operationType != OperationType.Unknown)
            {
                var operation = OperationHelper.GetOperationTypeAsString(operationType);
                AddOperationProperty(operation);
            }
        }
        public void AddOperationProperty(string operation)
        {
            // Null or empty values are ignored, and a later call overwrites the single "operation"
            // key.
            if (!string.IsNullOrEmpty(operation))
            {
                if (EventProperties == null)
                    EventProperties = new Dictionary<string, string>();

                EventProperties["operation"] = operation;
            }
        }
        /// <summary>
        /// Collects each previous trace's top event id in list order. A null or empty list gives
        /// null rather than an empty array. Counts 1 to 3 build the array directly and larger
        /// counts go through a list; example: traces with top ids 7 and 9 give [7, 9].
        /// </summary>
        private static long[] GetParentObjectIds(List<AssessTrace> previousTraces)
        {
            if (previousTraces == null)
                return null;

            var numPreviousTraces = previousTraces.Count;

            switch (numPreviousTraces)
            {
                case 0:
                    return null;
                case 1:
                    return new long[] { previousTraces[0].TopEvent.ObjectId };
                case 2:
                    return new long[] { previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId };
                case 3:
                    return new long[] { previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId, previousTraces[2].TopEvent.ObjectId };
                default:
                    var parentObjectIds = new List<long>();
                    for (int i = 0; i < previousTraces.Count; i++)
                        parentObjectIds.Add(previousTraces[i].TopEvent.ObjectId);
                    return parentObjectIds.ToArray();
            }
        }
    }
}
