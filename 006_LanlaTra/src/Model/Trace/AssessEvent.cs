using DalteNo;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using System;
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// This object represents an "event" in an assessment of an application.
    /// </summary>
    public class AssessEvent
    {
        public AssessEvent()
        {
                
        }

        /// <summary>
        /// Constructor to create an AssessmentEvent
        /// </summary>
        /// <param name="method">Snapshot of method</param>
        /// <param name="objectId">unique object id</param>
        /// <param name="eventDescription">Event information. Event Type, this object, source and target objects</param>
        public AssessEvent(MethodSnapshot method, long objectId, List<AssessTrace> previousTraces, IAssessRuleInfo eventDescription)
        {
            // Properties such as ThisObject, Args, Stack and TimeInUtcTicks read straight through
            // this snapshot, so a null method makes each of them throw when read.
            _method = method;
            ObjectId = objectId;
            // Only the description values are copied here, so later changes to the rule object do
            // not reach this event.
            EventTypeDescription = eventDescription.AssessEventTypeDescription;
            EventType = eventDescription.AssessEventType;
            Signature = eventDescription.MethodSignature;
            SourceDescription = eventDescription.AssessSourceDescription;
            TargetDescription = eventDescription.AssessTargetDescription;
            // Parent ids come from the top event of each previous trace, in list order; a null or
            // empty list leaves ParentObjectIds null rather than an empty array.
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }

        /// <summary>
        /// Constructor to create an AssessmentEvent without using an interface for detail values
        /// There's an overlap with the other costructor, but this is to be used by
        /// CustomEventObserver to avoid defining an interface with similar values
        /// </summary>
        /// <param name="method">Snapshot of method</param>
        /// <param name="objectId">unique object id</param>
        public AssessEvent(MethodSnapshot method, long objectId, List<AssessTrace> previousTraces, string eventTypeDescription, SensorEventType eventType, string signature, string sourceDescription, string targetDescription)
        {
            _method = method;
            ObjectId = objectId;
            EventTypeDescription = eventTypeDescription;
            EventType = eventType;
            Signature = signature;
            SourceDescription = sourceDescription;
            TargetDescription = targetDescription;
            // Same parent-id rule as the other constructor: no previous traces gives null.
            ParentObjectIds = GetParentObjectIds(previousTraces);
        }
        #region Helpers

        public void AddOperationProperty(OperationType operationType)
        {
            // NONE adds nothing, so an event with no operation never gets an EventProperties
            // dictionary from this call.
            if (operationType != OperationType.NONE)
            {
                string strOp = OperationHelper.GetOperationTypeAsString(operationType);
                AddOperationProperty(strOp);
            }
        }

        public void AddOperationProperty(string operation)
        {
            // Null or empty operations are ignored, so an existing "operation" entry is never
            // cleared this way.
            if (string.IsNullOrEmpty(operation))
            {
                return;
            }

            // EventProperties stays null until the first operation is added; readers must allow
            // for null.
            if (EventProperties == null)
            {
                EventProperties = new Dictionary<string, string>();
            }
            // Only one operation is kept per event; a second call overwrites the first.
            EventProperties["operation"] = operation;
        }

        #endregion

        #region Private Helpers
        /// <summary>
        /// Concatenate parent object ids for an event based on previous traces
        /// </summary>
        /// <param name="previousTraces">List of traces being propagated</param>
        /// <returns></returns>
        private static long[] GetParentObjectIds(List<AssessTrace> previousTraces)
        {
            if (previousTraces == null)
            {
                return null;
            }

            int count = previousTraces.Count;
            // Counts of one to three build the array directly and skip the temporary list; every
            // branch gives the same order, trace 0 first.
            switch (count)
            {
                case 0:
                    return null;

                case 1:
                    // Each previous trace must have at least one event, since a null TopEvent
                    // throws here.
                    return new long[] { previousTraces[0].TopEvent.ObjectId };

                case 2:
                    return new long[] { previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId };

                case 3:
                    return new long[] { previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId, previousTraces[2].TopEvent.ObjectId };

                default:
                    List<long> list = new List<long>();
                    for (int i = 0; i < previousTraces.Count; i++)
                    {
                        list.Add(previousTraces[i].TopEvent.ObjectId);
                    }

                    return list.ToArray();
            }
        }
        #endregion

        #region Fields

        private MethodSnapshot _method;
        private Dictionary<string, object> _supplementalData;

        #endregion

        #region Properties

        /// <summary>
        /// Object 'This' or null if the event does not have a 'this' object
        /// </summary>
        public SensorClrObject ThisObject => _method.This;

        /// <summary>
        /// Method arguments or null if the event does not have arguments
        /// </summary>
        public SensorClrObject[] Args => _method.Args;

        /// <summary>
        /// Method return value or null if the event does not have a return value
        /// </summary>
        public SensorClrObject ReturnField => _method.Return;

        /// <summary>
        /// Time (in UTC Ticks) that this event occurred
        /// </summary>
        public long TimeInUtcTicks => _method.TimeInUtcTicks;

        /// <summary>
        /// Method stack frame the event occurred in
        /// </summary>
        public string[] Stack => _method.Stack;

        /// <summary>
        /// Event Method Signature
        /// </summary>
        public string Signature { get; }

        /// <summary>
        /// Event Type Code
        /// </summary>
        public SensorEventType EventType { get; }

        /// <summary>
        /// Event Type Description
        /// </summary>
        public string EventTypeDescription { get; }

        /// <summary>
        /// Source Description
        /// </summary>
        public string SourceDescription { get; }

        /// <summary>
        /// Target Description
        /// </summary>
        public string TargetDescription { get; }

        /// <summary>
        /// Event unique object ID
        /// </summary>
        public long ObjectId { get; private set; }

        /// <summary>
        /// Event unique parent object IDs
        /// </summary>
        public long[] ParentObjectIds { get; private set; }

        /// <summary>
        /// Tagged string information
        /// </summary>
        public TagRanges TagRanges { get; set; }

        /// <summary>
        /// Event Properties
        /// Data meant to be easily accessible and lightweight
        /// </summary>
        public Dictionary<string, string> EventProperties { get; set; }
        
        /// <summary>
        ///  the data sources of origin that we can determine
        ///  located in the trace event in server in t he traceEvents field
        /// </summary>
        public InputOriginSourceType InputOriginSourceType { get; set; }
        public string InputOriginSourceName { get; set; }

        /// <summary>
        /// Any extra information you want to be used in Rule.Assess without regard to its effect on the traceEvents field in server
        /// </summary>
        public Dictionary<string,object> SupplementalData
        {
            get
            {
                // The dictionary is created on first read, so reading this property always returns
                // a non-null dictionary.
                if (_supplementalData == null)
                {
                    _supplementalData = new Dictionary<string, object>();
                }
                return _supplementalData;
            }
        }

        #endregion
    }
}
