/*
 * Gives each piece of a split string the tags of the span it occupied in the original string. It
 * finds each piece by searching the original forward from the end of the previous match. A trace
 * is created for each piece that keeps tags and registered with
 * AddTraceForMultipleTargetPropagator. Snapshots of this object and the arguments are built once
 * and shared across pieces. The method returns true if any piece produced a trace.
 */
using DalteNo.CommonConfig;
using DalteNo.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class StringSplitTraceCreator : BaseTraceCreator
    {
        public StringSplitTraceCreator(IConfig config) : base(config) { }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule, object target, IAssessContext assessContext)
        {
            bool success = false;
            // The search position moves past each matched piece, so repeated pieces map to
            // successive occurrences. For example, splitting "a,a" matches the first "a" at 0 and
            // the next search from 1 finds the second at 2.
            int start = 0;
            string[] bits = target as string[];
            string fullString = context.ThisObject as string;
            AssessTrace previousTrace = tracking.PreviousTraces[0];
            SensorClrObject sensorClrObject = SnapshotCreator.Instance.CreateObject(context.ThisObject, rule.SigInfo.ClassType, false);
            sensorClrObject.Tracked = true;
            SensorClrObject[] args = SnapshotCreator.Instance.CreateArgs(context.ParamArray, rule.SigInfo.ParameterTypes, false);
            foreach (string itemFromSplit in bits)
            {
                // Empty pieces, such as those from adjacent separators, have no span to tag and
                // leave the search position unchanged.
                if (string.IsNullOrEmpty(itemFromSplit))
                {
                    continue;
                }
                // An ordinal search from the current position. A piece that is not found is
                // skipped without moving the position.
                int nextStart = fullString.IndexOf(itemFromSplit, start, System.StringComparison.Ordinal);
                if (nextStart == -1)
                {
                    continue;
                }
                TagRanges previousFullStringTags = previousTrace.TopEvent.TagRanges;
                TagRanges tags = new TagRanges();
                // The subset runs from the piece's start for its length. For example, a piece of
                // length 3 found at 4 keeps only tags within positions 4 to 6.
                tags.Subset(previousFullStringTags, nextStart, itemFromSplit.Length);

                if (tags.HasTags())
                {
                    SensorClrObject returnObject = SnapshotCreator.Instance.CreateObject(itemFromSplit, null, false);
                    returnObject.Tracked = true;
                    MethodSnapshot snapshot = new MethodSnapshot(sensorClrObject, args, returnObject, context.TimeUtcTicks, _shouldCaptureStackTraces ? context.StackTrace : null);
                    AssessEvent newEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, tags, tracking.PreviousTraces, assessContext);
                    AssessTrace nextTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
                    tracking.AddTraceForMultipleTargetPropagator(itemFromSplit, nextTrace);
                    success = true;
                }

                // The position advances even for untagged pieces, so later pieces cannot match
                // earlier text.
                start = nextStart + itemFromSplit.Length;
            }
            return success;
        }
    }
}
