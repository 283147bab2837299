using LanlaTra.Model.EventCapture;
using System.Collections.Generic;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Metadata about a specific trip into the assess subsystem, it includes the underlying method, the signature of the method, 
    /// and associated ids and descriptions
    /// </summary>
    public class AssessEvent
    {
        private MethodSnapshot method;

        /// <summary>
        /// Reduced representation of the metadata behind the call to the called method. Includes method signature and assess rule descriptions. 
        /// Signature follows java convention, i.e. does not include return type
        /// </summary>
        public string Signature { get; }

        public SensorEventType EventType { get; }
        
        public string EventTypeDescription { get; }
        
        public string SourceDescription { get; }
        
        public string TargetDescription { get; }

        /// <summary>
        /// Files the assessment occured in
        /// </summary>
        public string[] Stack => method.Stack;

        public long ObjectId { get; private set; }

        public long[] ParentObjectIds { get; private set; }

        public TagRanges TagRanges { get; set; }
        
        /// <summary>
        /// Meta data about the event. These are key/values for reproducing and displaying to the users
        /// how a propagator method call was transformed
        /// </summary>
        public Dictionary<string,string> EventProperties { get; set; }

        public InputOriginSourceType InputOriginSourceType { get; set; }
        
        public string InputOriginSourceName { get; set; }

        /// <summary>
        /// Supplemental data is meant to be an escape hatch res the assess subsystem in case we need
        /// to temporarily attach extra data to an event
        /// </summary>
        public Dictionary<string, object> SupplementalData { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Used for unit tests to ease wrangling of tag ranges
        /// </summary>
        public AssessEvent(){}
        
        public AssessEvent(MethodSnapshot method, long objectId, List<AssessTrace> previousTraces,
            IAssessRuleInfo eventDescription)
        {
            this.method = method;
            ObjectId = objectId;
            EventTypeDescription = eventDescription.AssessEventTypeDescription;
            EventType = eventDescription.AssessEventType;
            Signature = eventDescription.MethodSignature;
            SourceDescription = eventDescription.AssessSourceDescription;
            TargetDescription = eventDescription.AssessTargetDescription;
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }

        public AssessEvent(MethodSnapshot method, long objectId, List<AssessTrace> previousTraces, string eventTypeDescription, SensorEventType eventType, string signature,
            string sourceDescription, string targetDescription)
        {
            this.method = method;
            ObjectId = objectId;
            EventTypeDescription = eventTypeDescription;
            EventType = eventType;
            Signature = signature;
            SourceDescription = sourceDescription;
            TargetDescription = targetDescription;
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }
        
        public SensorClrObject ThisObject => method.This;

        public SensorClrObject[] Args => method.Args;

        public SensorClrObject ReturnField => method.Return;
        
        public long TimeInUtcTicks => method.TimeInUtcTicks;
        
        public void AddOperationProperty(OperationType operationType)
        {
            if (operationType != OperationType.None)
            {
                var op = OperationHelper.GetOperationTypeAsString(operationType);
                AddOperationProperty(op);
            }
        }

        public void AddOperationProperty(string operation)
        {
            if (string.IsNullOrEmpty(operation))
            {
                return;
            }

            if (EventProperties == null)
            {
                EventProperties = new Dictionary<string, string>();
            }

            EventProperties["operation"] = operation;
        }

        private static long[] GetParentObjectIds(List<AssessTrace> previousTraces)
        {
            if (previousTraces == null)
            {
                return null;
            }
            var traceCount = previousTraces.Count;
            {
                // hand-unroll list -> array for performance
                switch (traceCount)
                {
                    case 0:
                        return null;
                    case 1: 
                        return new []{previousTraces[0].TopEvent.ObjectId};
                    case 2:
                        return new []{previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId};
                    case 3:
                        return new []{previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId, previousTraces[2].TopEvent.ObjectId};
                }
                
            }
            // handle size > 3 instances at the end 
            var result = new List<long>();
            int i;
            for (i = 0; i < traceCount; i++)
            {
                result.Add(previousTraces[i].TopEvent.ObjectId);
            }
            return result.ToArray();
        }
    }
}
