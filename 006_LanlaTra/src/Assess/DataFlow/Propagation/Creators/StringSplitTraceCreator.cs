/*
 * Creates one trace per piece returned by a split of a tracked string, giving each piece only the
 * tags that covered its own span in the source. Create walks the returned array in order and finds
 * each piece in the source with a search position that only moves forward. It copies the matching
 * subset of the top event's tag ranges and builds a snapshot, event and trace for each piece that
 * keeps any tags. Snapshots of the receiver and arguments are made once and shared by every
 * piece's event.
 */
using DalteNo.Policy;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This class creates traces for the cases where String.Split is used.
    ///
    /// It finds the sections of the string that were split by finding the index of the string
    /// that has just been split, and then assigning tag ranges for only that section of the string.
    /// </summary>
    public class StringSplitTraceCreator : BaseTraceCreator
    {
        private readonly IStackTraceCache _stackTraceCache;

        public StringSplitTraceCreator(DataFlowRule rule, IAssessContext assessContext, Common.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache)
            : base(rule, assessContext, config, snapshotCreator)
        {
            this._stackTraceCache = stackTraceCache;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = tracking.GetTraceForThis();
            // The source must be tracked, the result must be a string array and the receiver must
            // be a string; otherwise there is no plan.
            if (trace == null)
            {
                return null;
            }

            if (!(target is string[] strings))
            {
                return null;
            }

            if (!(context.ThisObject is string str))
            {
                return null;
            }

            var plan = new TraceUpdatePlan();

            var index = 0;
            var thisObject = this.SnapshotCreator.CreateObject(context.ThisObject, this.Rule.SigInfo.ClassType, false);
            thisObject.Tracked = true;

            var args = this.SnapshotCreator.CreateArgs(context.ParamArray, this.Rule.SigInfo.ParameterTypes, false);

            var tags = trace.TopEvent.TagRanges;

            for (int i = 0; i < strings.Length; i++)
            {
                var splitString = strings[i];
                if (string.IsNullOrEmpty(splitString))
                {
                    continue;
                }

                // Searching from the end of the previous match keeps repeated pieces apart:
                // splitting "a,b,a" on ',' finds the first "a" at 0, "b" at 2 and the second "a"
                // at 4, not at 0 again.
                var pos = str.IndexOf(splitString, index, System.StringComparison.Ordinal);
                index = pos + splitString.Length;

                if (pos == -1)
                {
                    continue;
                }

                // Takes the subset of source tag ranges over splitString.Length characters
                // starting at pos; pieces with no tagged characters there are skipped.
                var newTags = CreateTagRanges(tags, pos, splitString);
                if (!newTags.HasTags())
                {
                    continue;
                }

                var str2 = this.CreateMethodSnapshot(context, splitString, thisObject, args);
                var evt = this.CreatePropagationEvent(tracking, str2, newTags);
                var traceToFollow = new AssessTrace(tracking.PreviousTraces, evt);

                // Keyed by the piece string itself, so each piece can be matched to its own trace.
                plan.AddTrace(splitString, traceToFollow);
            }

            return plan;
        }

        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges newTags)
        {
            var evt = new AssessEvent(method, this.AssessContext.GetNewEventId(), tracking.PreviousTraces, this.Rule)
            {
                TagRanges = newTags,
            };
            evt.AddOperationProperty(this.Rule.Operation);
            return evt;
        }

        private MethodSnapshot CreateMethodSnapshot(DataFlowContext context, string splitString, SensorClrObject thisObject, SensorClrObject[] args)
        {
            // The piece is snapshotted as the call's return value, so each event shows the piece
            // it describes rather than the whole array.
            var str = this.SnapshotCreator.CreateObject(splitString, "System.String", false);

            var stackTrace = this._shouldCaptureStackTraces
                ? context.GetStackTrace(this._stackTraceCache)
                : null;

            return new MethodSnapshot(
                thisObject,
                args,
                str,
                context.TimeUtcTicks,
                stackTrace);
        }

        private static TagRanges CreateTagRanges(TagRanges sourceTagRanges, int pos, string splitString)
        {
            var newTags = new TagRanges();
            newTags.Subset(sourceTagRanges, pos, splitString.Length);
            return newTags;
        }
    }
}
