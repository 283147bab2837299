/*
 * Marks the object selected by the rule's target pointer as a tainted source. Unless the object is
 * null or already in the trace map, it gets one source event, built from a captured method-call
 * snapshot and tagged with the rule's object tag ranges. That event is stored as the object's
 * trace and returned as a one-element array.
 */
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class CreateSourceEvent_Object : ICreateSourceEvent
	{
		public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
		{
			var target = context.GetSpecifiedObject(rule.Target);
			if (target == null)
				return null;

			if (assessContext.TraceMap.TryGetValue(target, out var unused))  // don't really need the out param target
				return null;

			var tagRanges = SourceTraceHelper.CreateTagRangesForObject(rule);

			var clrArgs = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, true);

			var newEvent = AssessEventFactory.CreateForSource(rule, clrArgs, assessContext);
			newEvent.AddOperationProperty(rule.Operation);
			SourceTraceHelper.AddSourceTrace(target, newEvent, tagRanges, assessContext);
			return new AssessEvent[1] { newEvent };
		}
	}
}
