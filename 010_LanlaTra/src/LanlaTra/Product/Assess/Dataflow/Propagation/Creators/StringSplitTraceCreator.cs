/*
 * Propagates taint from a tracked string to the pieces a split returns. Each piece is located in
 * the source string, searching in order from just after the previous match, and the source tag
 * ranges are cut down to that piece's span. Each piece that keeps at least one tag gets its own
 * event and trace in a TraceUpdatePlan, keyed by the piece's text. The snapshots of the source
 * string and of the arguments are built once and shared by all pieces.
 */
using DalteNo.Configurations;
using DalteNo.Policy;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public class StringSplitTraceCreator : BaseTraceCreator
    {
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IStackTraceCache _stackTraceCache;

        public StringSplitTraceCreator(
            DataflowRule rule,
            IThreadDataContainer threadDataContainer,
             IEventIdProvider eventIdProvider,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache) : base(
                rule, threadDataContainer, config, snapshotCreator)
        {
            _eventIdProvider = eventIdProvider;
            _stackTraceCache = stackTraceCache;
        }

        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null)
            {
                return null;
            }

            // These ranges are positions within the source string str, which is why each piece's
            // index in str is needed below.
            var tagRanges = trace.TopEvent.TagRanges;
            if (!(target is string[] returns))
            {
                return null;
            }
            
            if (!(context.ThisObject is string str))
            {
                return null;
            }

            var threadReturns = new TraceUpdatePlan();

            // A search cursor that keeps repeated pieces mapped to successive spans. For "a,b,a"
            // the pieces ["a","b","a"] are found at 0, 2 and 4, and pos moves to 1, 3 and 5.
            // Without the cursor, the second "a" would map back to index 0.
            var pos = 0;
            var thisObject = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo?.ClassType);
            thisObject.Tracked = true;
            var args = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo?.ParameterTypes);
            for (int returnIndex = 0; returnIndex < returns.Length; returnIndex++)
            {
                var currentString = returns[returnIndex];
                // Empty pieces carry no characters, so they get no trace.
                if (string.IsNullOrEmpty(currentString))
                {
                    continue;
                }

                var index = str.IndexOf(currentString, pos, System.StringComparison.Ordinal);
                pos = index + currentString.Length;
                // A piece not found at or after pos gets no trace.
                if (index == -1)
                {
                    continue;
                }

                // For example, the piece "def" found at index 4 is given the source tags that fall
                // in the span 4..6.
                var newTags = CreateTagRanges(tagRanges, index, currentString);
                if (newTags.HasTags())
                {
                    var method = CreateMethodSnapshot(context, currentString, thisObject, args);
                    var newEvent = CreatePropagationEvent(tracking, method, newTags);
                    var newTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
                    threadReturns.AddTrace(currentString, newTrace);
                }
            }

            return threadReturns;
        }

        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges newTags)
        {
            var newEvent = new AssessEvent(method, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = newTags
            };
            newEvent.AddOperationProperty(Rule.Operation);
            return newEvent;
        }

        private MethodSnapshot CreateMethodSnapshot(DataflowContext context, string splitString, SensorClrObject thisObject, SensorClrObject[] args)
        {
            var returnObject = SnapshotCreator.CreateObject(splitString, "System.String");
            return new MethodSnapshot(
                thisObject,
                args,
                returnObject,
                context.TimeUtcTicks,
                ShouldCaptureStackTraces ? context.GetStackTrace(_stackTraceCache) : null);
        }

        private static TagRanges CreateTagRanges(TagRanges sourceTagRanges, int pos, string splitString)
        {
            var returnTagRanges = new TagRanges();
            // Subset copies the part of the source ranges covering splitString.Length characters
            // from pos into the new, initially empty ranges.
            returnTagRanges.Subset(sourceTagRanges, pos, splitString.Length);
            return returnTagRanges;
        }
    }
}
