/*
 * Turns a propagation rule hit into a new AssessTrace stored in tracking.NewTrace. The shared
 * helper runs the rule's command against the first previous trace's top tag ranges and the call's
 * objects. Only when that produces tags does it capture a snapshot, record it in the tracking
 * context, and build an event linked to all previous traces. The two NameValueCollection creators
 * then copy the input origin type from the event before the new top event. The integer-index
 * creator also names the source by its key and removes CROSS_SITE tags from GET sources other than
 * Referer.
 */
using System.Collections.Specialized;
using LanlaTra.Sensors;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.DataPropagation;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Myth;

namespace LanlaTra.DataFlow
{
    public class NormalTraceCreator : ITraceCreator
    {
        /// <summary>
        /// Returns true only when the helper built a trace, and stores that trace in
        /// tracking.NewTrace.
        /// </summary>
        public bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule, object target, IAssessContext assessContext, SensorsInitState sensorState)
        {
            AssessTrace newTrace = CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, sensorState);
            if (newTrace != null)
            {
                tracking.NewTrace = newTrace;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires at least one previous trace, because PreviousTraces[0] supplies the starting
        /// tag ranges. Returns null when the command yields no tags.
        /// </summary>
        public static AssessTrace CreateTraceIfCommandHasTags(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule, IAssessContext assessContext, SensorsInitState sensorState)
        {
            // At this point, we should know how to process the data.
            TagRanges tagRange = LanlaTra.Model.TagCommands.Propagation.PropagatorCommand(rule.Command, assessContext.TraceMap, tracking.PreviousTraces[0].TopEvent.TagRanges, context.ThisObject, context.ParamArray, context.ReturnObject, context.Original);

            // With no tags, no snapshot is captured and tracking is left unchanged.
            if (tagRange.HasTags())
            {
                // Create a trace and an assess event.
                MethodSnapshot methodSnapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, sensorState.EnablePropagatorStackTraces, false);

                // Set the tracking to use the latest snapshot on subsequent trace events (we may ignore it if it causes ID conflicts).
                methodSnapshot.UpdateTracked(ref tracking);

                // The event is linked to every previous trace, not only the one whose tag ranges
                // started the command.
                AssessEvent evt = AssessEventFactory.CreateForPropagator(rule, methodSnapshot, tagRange, tracking.PreviousTraces, assessContext);
                // The new trace is built from the previous traces together with the new event.
                return new AssessTrace(tracking.PreviousTraces, evt);
            }

            return null;
        }
    }

    public class NvcCopyNvcTraceCreator : ITraceCreator
    {
        public bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule, object target, IAssessContext assessContext, SensorsInitState sensorState)
        {
            AssessTrace newTrace = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, sensorState);
            // A trace with a single event has no predecessor to copy from, so it is dropped and
            // the method returns false, even though tracking may already hold the new snapshot.
            if (newTrace != null && newTrace.Events.Count > 1)
            {
                // Count - 2 picks the event just before the last one. For example, with three
                // events it is index 1.
                AssessEvent prevEvent = newTrace.Events[newTrace.Events.Count - 2];
                newTrace.TopEvent.InputOriginSourceType = prevEvent.InputOriginSourceType;
                tracking.NewTrace = newTrace;
                return true;
            }

            return false;
        }
    }

    public class NVCGetByIntIndexTraceCreator : ITraceCreator
    {
        public bool CreateTraces(
            ref DataFlowContext context, 
            ref TrackingContext tracking, 
            DataFlowRule rule, 
            object target, 
            IAssessContext assessContext, 
            SensorsInitState sensorState)
        {
            AssessTrace newTrace = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, sensorState);
            if (newTrace != null && newTrace.Events.Count > 1)
            {
                AssessEvent prevEvent = newTrace.Events[newTrace.Events.Count - 2];
                AssessEvent topEvent = newTrace.TopEvent;
                // The first captured argument is the integer index of the collection lookup. It is
                // used to read the matching key from the NameValueCollection in ThisObject. For
                // example, index 0 gives the first key.
                int index = System.Convert.ToInt32(topEvent.Args[0].Value);
                var key = ((NameValueCollection)context.ThisObject).Keys[index];

                topEvent.InputOriginSourceType = prevEvent.InputOriginSourceType;
                topEvent.InputOriginSourceName = key;
                // Keys are compared ignoring case, so "referer" also keeps its CROSS_SITE tags.
                // Non-GET sources keep all their tags.
                if (
                    prevEvent.InputOriginSourceType == InputOriginSourceType.GET &&
                    !string.Equals(key, "Referer", System.StringComparison.OrdinalIgnoreCase))
                {
                    // We don't support cross site detection on any GET paramater - only detect
                    // if its via the referer.
                    topEvent.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");
                }

                tracking.NewTrace = newTrace;
                return true;
            }

            return false;
        }
    }
}
