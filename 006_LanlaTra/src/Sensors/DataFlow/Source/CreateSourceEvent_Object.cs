/*
 * Marks any non-null object targeted by a source rule as untrusted as a whole, creating at most
 * one source trace per object. It captures the method call and builds a source event with the
 * rule's operation. It records that event in the trace map and returns it, so the calling action
 * can adjust it further.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    public class CreateSourceEvent_Object : ICreateSourceEvent
    {
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // Get the object we're working with
            object obj = context.GetSpecifiedObject(rule.Target);

            // We must have an object to create a source on
            if (obj == null)
            {
                return null;
            }

            // Check if we've been here before
            if (assessContext.TraceMap.TryGetValue(obj, out AssessTrace _))
            {
                // An object already in the trace map keeps its existing trace, so repeated calls
                // on the same instance add nothing.
                return null;
            }

            // Object-wide tags use the -1..-1 range because an arbitrary object has no character
            // positions.
            TagRanges tagRanges = SourceTraceHelper.CreateTagRangesForObject(rule);

            MethodSnapshot methodSnapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, true);
            AssessEvent sourceEvent = AssessEventFactory.CreateForSource(rule, methodSnapshot, assessContext);
            sourceEvent.AddOperationProperty(rule.Operation);

            SourceTraceHelper.AddSourceTrace(obj, sourceEvent, tagRanges, assessContext);

            // Returning the event lets SourceActionCustom pass it to any after-create adjuster,
            // which the collection handlers skip by returning null.
            return new AssessEvent[1] { sourceEvent };
        }
    }
}
