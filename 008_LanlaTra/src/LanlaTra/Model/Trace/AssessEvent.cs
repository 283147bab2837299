/*
 * Records one dataflow event. It holds a method snapshot (receiver, arguments, return value, time
 * and stack) plus descriptive strings, tag ranges and the IDs that link it to earlier events.
 * Constructors take the descriptions either directly or from an IAssessRuleInfo. The trace-based
 * constructors derive ParentObjectIds from the top event of each previous trace. Event properties
 * and supplemental data are created only when first needed.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Model;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;

namespace LanlaTra.Model.Trace {
	public class AssessEvent {
		// Should only be assigned to once (and thread safe)
		private Dictionary<string, object> _supplementalData = null;

		public MethodSnapshot Method { get; }

		public TagRanges TagRanges { get; set; }

		public Dictionary<string, string> EventProperties { get; set; }

		public InputOriginSourceType InputOriginSourceType { get; set; }

		public string InputOriginSourceName { get; set; }

		// The rule/tag/whatever ID this event is an instance of.
		// This ties our events to our source code.
		public string Context { get; set; }

		/// <summary>
		/// These pass-throughs read from Method, so they depend on Method being non-null, which the
		/// parameterless constructor ensures.
		/// </summary>
		public SensorClrObject ThisObject => Method.This;
		public SensorClrObject[] Args => Method.Args;
		public SensorClrObject ReturnField => Method.Return;
		public long TimeInUtcTicks => Method.TimeInUtcTicks;

		public IReadOnlyList<string> Stack => Method.Stack;

		public string Signature { get; }

		public SensorEventType EventType { get; }
		public string EventTypeDescription { get; }
		public string SourceDescription { get; }
		public string TargetDescription { get; }

		public long ObjectId { get; protected set; }
		public long[] ParentObjectIds { get; }

		/// <summary>
		/// Created on first read, so events that never use supplemental data allocate no
		/// dictionary.
		/// </summary>
		public Dictionary<string, object> SupplementalData => _supplementalData ?? (_supplementalData = new Dictionary<string, object>());

		/// <summary>
		/// Constructor for FindingSensors deserialization
		/// </summary>
		public AssessEvent() {
			// Gives a deserialized event a non-null snapshot with an empty argument array, so the
			// pass-through properties can be read.
			Method = new MethodSnapshot(null, new SensorClrObject[] { }, null, 0, null);
			EventTypeDescription = "";
		}

		/// <summary>
		/// Used when parent IDs are already known. It copies the given tag ranges itself, while the
		/// trace-based constructors leave TagRanges unset.
		/// </summary>
		public AssessEvent(
			MethodSnapshot method,
			long objectId,
			long[] parentObjectIds,
			string eventTypeDescription,
			SensorEventType eventType,
			string signature,
			string sourceDescription,
			string targetDescription,
			TagRanges tagRanges
		) {
			Method = method;
			ObjectId = objectId;
			EventTypeDescription = eventTypeDescription;
			EventType = eventType;
			Signature = signature;
			SourceDescription = sourceDescription;
			TargetDescription = targetDescription;

			// Telrario: We've seen cases where this value needs to be cloned to avoid mutations. Not sure why yet
			ParentObjectIds = parentObjectIds?.Clone() as long[];

			// A null argument leaves TagRanges null. Otherwise the caller's ranges are added to a
			// new instance, so this event does not share the caller's TagRanges object.
			if (tagRanges != null) {
				TagRanges = new TagRanges();
				TagRanges.AddTagRanges(tagRanges);
			}
		}

		public AssessEvent(
			MethodSnapshot method,
			long objectId,
			List<AssessTrace> previousTraces,
			IAssessRuleInfo eventDescription
		) {
			Method = method;
			ObjectId = objectId;

			Signature = eventDescription.MethodSignature;
			EventType = eventDescription.AssessEventType;
			SourceDescription = eventDescription.AssessSourceDescription;
			EventTypeDescription = eventDescription.AssessEventTypeDescription;
			TargetDescription = eventDescription.AssessTargetDescription;
			// Parents are the TopEvent IDs of the previous traces, in list order.
			ParentObjectIds = GetParentObjectIds(previousTraces);
		}

		public AssessEvent(
			MethodSnapshot method,
			long objectId,
			List<AssessTrace> previousTraces,
			string eventTypeDescription,
			SensorEventType eventType,
			string signature,
			string sourceDescription,
			string targetDescription
		) {
			Method = method;
			ObjectId = objectId;

			Signature = signature;
			EventType = eventType;
			SourceDescription = sourceDescription;
			EventTypeDescription = eventTypeDescription;
			TargetDescription = targetDescription;
			ParentObjectIds = GetParentObjectIds(previousTraces);
		}

		public void AddOperationProperty(OperationType operationType) {
			// None adds nothing; any other value is stored in its string form.
			if (operationType != OperationType.None) {
				var op = OperationHelper.GetOperationTypeAsString(operationType);
				AddOperationProperty(op);
			}
		}

		public void AddOperationProperty(string operation) {
			// Null or empty is ignored. The dictionary is created on demand, and a later call
			// replaces the earlier "operation" value.
			if (!string.IsNullOrEmpty(operation)) {
				if (EventProperties == null) {
					EventProperties = new Dictionary<string, string>();
				}

				EventProperties["operation"] = operation;
			}
		}

		private static long[] GetParentObjectIds(List<AssessTrace> previousTraces) {
			if (previousTraces == null) {
				return null;
			}

			// Counts up to three build the array directly without LINQ, and every branch gives the
			// same result. For example, two traces whose top events have IDs 5 and 9 give [5, 9].
			// An empty list yields null, not an empty array.
			switch (previousTraces.Count) {
				case 0:
					return null;
				case 1:
					return new[] { previousTraces[0].TopEvent.ObjectId };
				case 2:
					return new[] { previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId };
				case 3:
					return new[] { previousTraces[0].TopEvent.ObjectId, previousTraces[1].TopEvent.ObjectId, previousTraces[2].TopEvent.ObjectId };
				default:
					return previousTraces.Select(i => i.TopEvent.ObjectId).ToArray();
			}
		}
	}
}
