using DalteNo.Model;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Product.Assess;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace LanlaTra.Model.Trace
{
    public class AssessEvent
    {
        /// <summary>EventType specific properties that will be used for the client side story generation
        /// <example>
        /// Example of properties:
        /// sql.query => sample sql query value from the application
        /// sql.metadata => sql metadata that was used by the pattern match logic
        /// sql.matches => matching patterns
        /// </example>
        /// </summary>
        public Dictionary<string, string> EventProperties { get; set; }

        /// <summary>
        /// Created on first access, so events that never use supplemental data carry no dictionary.
        /// </summary>
        public Dictionary<string, object> SupplementalData => _supplementalData ??= new Dictionary<string, object>();
        private Dictionary<string, object> _supplementalData;

        public TagRanges TagRanges { get; set; }

        /// <summary>
        /// These pass-throughs read the snapshot, so Method must never be null; the parameterless
        /// constructor supplies an empty snapshot for that reason.
        /// </summary>
        public SensorClrObject ThisObject => Method.This;
        public SensorClrObject[] Args => Method.Args;
        public SensorClrObject ReturnField => Method.Return;
        public long TimeInUtcTicks => Method.TimeInUtcTicks;
        public IReadOnlyList<string> Stack => Method.Stack;

        /// <summary>
        /// Original request type; We need add field for agent to check if request is a file upload or not.
        /// </summary>
        public InputOriginSourceType InputOriginSourceType { get; set; }

        public string InputOriginSourceName { get; set; }

        public string Context { get; set; }

        public string Signature { get; }
        public SensorEventType EventType { get; }
        public string EventTypeDescription { get; }
        public string SourceDescription { get; }
        public string TargetDescription { get; }

        public long ObjectId { get; protected set; }
        public long[] ParentObjectIds { get; }

        /// <summary>
        /// The underlying method invocation that triggered this event.
        /// </summary>
        public MethodSnapshot Method { get; }

        public AssessEvent()
        {
            // An empty argument array rather than null keeps Args safe to enumerate on a default
            // event.
            Method = new MethodSnapshot(null, new SensorClrObject[0], null, 0, null);
            EventTypeDescription = "";
        }

        public AssessEvent(MethodSnapshot method,
            long objectId,
            [AllowNull] long[] parentObjectIds,
            string eventTypeDescription,
            SensorEventType eventType,
            string signature,
            string sourceDescription,
            string targetDescription,
            [AllowNull] TagRanges tagRanges)
        {
            Method = method;
            ObjectId = objectId;
            EventTypeDescription = eventTypeDescription;
            EventType = eventType;
            Signature = signature;
            SourceDescription = sourceDescription;
            TargetDescription = targetDescription;
            // The parent IDs are cloned so later changes to the caller's array cannot alter this
            // event's lineage; null stays null.
            ParentObjectIds = parentObjectIds?.Clone() as long[];
            // With no tag ranges the property stays null instead of holding an empty set.
            if (tagRanges == null)
            {
                return;
            }

            // A fresh TagRanges is filled from the argument, so this event owns its own copy of
            // the ranges.
            TagRanges = new TagRanges();
            TagRanges.AddTagRanges(tagRanges);
        }

        /// <summary>
        /// Used for added trace events (propagation)
        /// </summary>
        public AssessEvent(MethodSnapshot method,
            long objectId,
            [MaybeNull] List<AssessTrace> previousTraces,
            IAssessRuleInfo eventDescription)
        {
            Method = method;
            ObjectId = objectId;
            EventTypeDescription = eventDescription.AssessEventTypeDescription;
            EventType = eventDescription.AssessEventType;
            Signature = eventDescription.MethodSignature;
            SourceDescription = eventDescription.AssessSourceDescription;
            TargetDescription = eventDescription.AssessTargetDescription;
            // Each parent ID is the ObjectId of the top event of one previous trace, in list
            // order.
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }

        public AssessEvent(MethodSnapshot method,
            long objectId,
            [MaybeNull] List<AssessTrace> previousTraces,
            string eventTypeDescription,
            SensorEventType eventType,
            string signature,
            string sourceDescription,
            string targetDescription)
        {
            Method = method;
            ObjectId = objectId;
            EventTypeDescription = eventTypeDescription;
            EventType = eventType;
            Signature = signature;
            SourceDescription = sourceDescription;
            TargetDescription = targetDescription;
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }

        /// <summary>
        /// Add operation type Set/Create, so we can easily render findings.
        /// </summary>
        public void AddOperationProperty(OperationType operationType)
        {
            // SETUP adds no property, so such events carry no "operation" entry.
            if (operationType == OperationType.SETUP)
            {
                return;
            }

            var operation = OperationHelper.GetOperationTypeAsString(operationType);
            AddOperationProperty(operation);
        }

        /// <summary>
        /// Add operation type Set/Create, so we can easily render findings.
        /// </summary>
        public void AddOperationProperty([NotNull] string operation)
        {
            // An empty name is ignored instead of writing an empty "operation" value.
            if (string.IsNullOrEmpty(operation))
            {
                return;
            }

            // The dictionary is created only when the first property is written; an existing
            // "operation" is overwritten.
            EventProperties ??= new Dictionary<string, string>();
            EventProperties["operation"] = operation;
        }

        /// <summary>
        /// Special-cased parent-ID calculation functionality, avoiding Linq whenever possible.
        /// </summary>
        /// <param name="previousTraces"></param>
        /// <returns>An array of previous IDs, or NULL</returns>
        private static long[] GetParentObjectIds(List<AssessTrace> previousTraces)
        {
            // Null and an empty list both yield null, never an empty array, so callers must check
            // for null.
            if (previousTraces == null)
            {
                return null;
            }
            var n = previousTraces.Count;
            switch (n)
            {
                case 0:
                    return null;
                case 1:
                    return new[]
                    {
                        previousTraces[0].TopEvent.ObjectId
                    };
                case 2:
                    return new[]
                    {
                        previousTraces[0].TopEvent.ObjectId,
                        previousTraces[1].TopEvent.ObjectId
                    };
                /* Normally, there's going to be only 1 or 2 parents. */
                case 3:
                    return new[]
                    {
                        previousTraces[0].TopEvent.ObjectId,
                        previousTraces[1].TopEvent.ObjectId,
                        previousTraces[2].TopEvent.ObjectId
                    };
                default:
                    // Four or more parents fall back to Linq; the result matches the unrolled
                    // cases above.
                    return previousTraces.Select(i => i.TopEvent.ObjectId).ToArray();
            }
        }
    }
}
