namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    using System;
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
    using LanlaTra.Product.Assess.Dataflow.Tracking;

    /// <summary>
    /// Creates traces for <see cref="object"/>arrays. This is currently StringToStringArray,
    /// WebUtil.ParseByteRanges, and we might be able to handle CsvReader
    /// </summary>
    public class StringSplitTraceCreator : BaseTraceCreator
    {
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IStackTraceCache _stackTraceCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringSplitTraceCreator" /> class.
        /// </summary>
        /// <param name="rule">The rule that requires this operation be tracked</param>
        /// <param name="threadDataContainer">Container for thread-local data</param>
        /// <param name="eventIdProvider">provider of unique event identifiers</param>
        /// <param name="config">agent configuration</param>
        /// <param name="snapshotCreator">creates object snapshots</param>
        /// <param name="stackTraceCache">compacts stack traces</param>
        public StringSplitTraceCreator(DataflowRule rule, IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider, DalteNo.Configurations.IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache) : base(rule, threadDataContainer, config, snapshotCreator)
        {
            this._eventIdProvider = eventIdProvider;
            this._stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Creates new traces for each element in the <see cref="string"/> array that is split
        /// from the target string
        /// </summary>
        /// <param name="context">The dataflow context</param>
        /// <param name="tracking">The tracking context</param>
        /// <param name="target">the target instance of the rule</param>
        /// <returns>the plan for updating the trace</returns>
        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            var thisTrace = tracking.GetTraceForThis();
            if (thisTrace is null)
            {
                return null;
            }

            if (target is not string[] strings)
            {
                return null;
            }

            if (context.ThisObject is not string s)
            {
                return null;
            }

            var updatePlan = new TraceUpdatePlan();
            // The search position in the source moves forward, so repeated pieces map to
            // successive places. Splitting "a,a" on ',' finds the pieces at 0 and 2.
            var pointer = 0;

            // Built once and shared by the events of all pieces.
            var thisObject = this.SnapshotCreator.CreateObject(context.ThisObject, this.Rule.SigInfo?.ClassType);
            thisObject.Tracked = true;
            var args = this.SnapshotCreator.CreateArgs(context.ParamArray, this.Rule.SigInfo?.ParameterTypes);

            var sourceTagRanges = thisTrace.TopEvent.TagRanges;

            for (int i = 0; i < strings.Length; i++)
            {
                // What is the current item
                var current = strings[i];

                // Empty pieces from adjacent delimiters get no trace and leave the search position
                // as it is.
                if (string.IsNullOrEmpty(current))
                {
                    continue;
                }

                // The position is updated in case the delim is multi-characters.
                var index = s.IndexOf(current, pointer, StringComparison.Ordinal);
                pointer = index + current.Length;
                // A piece not found from the search position onward gets no trace.
                if (index == -1)
                {
                    continue;
                }

                // Tags are limited to the piece's span in the source. In "a,bc", the piece "bc" is
                // found at 2 with length 2, so only source ranges over 2 and 3 apply.
                var tags = CreateTagRanges(sourceTagRanges, index, current);
                // Untagged parts of a partly tagged string get no trace.
                if (!tags.HasTags())
                {
                    continue;
                }

                var method = this.CreateMethodSnapshot(context, current, thisObject, args);

                var evt = this.CreatePropagationEvent(tracking, method, tags);
                var trace = new AssessTrace(tracking.PreviousTraces, evt);

                // The plan is keyed on each piece's string instance.
                updatePlan.AddTrace(current, trace);
            }

            return updatePlan;
        }

        private static TagRanges CreateTagRanges(TagRanges sourceTagRanges, int pos, string splitString)
        {
            var ranges = new TagRanges();
            ranges.Subset(sourceTagRanges, pos, splitString.Length);
            return ranges;
        }

        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges newTags)
        {
            var evt = new AssessEvent(method, this._eventIdProvider.GetNewEventId(), tracking.PreviousTraces, this.Rule) { TagRanges = newTags };
            evt.AddOperationProperty(this.Rule.Operation);
            return evt;
        }

        private MethodSnapshot CreateMethodSnapshot(DataflowContext context, string splitString, SensorClrObject thisObject, SensorClrObject[] args)
        {
            var result = this.SnapshotCreator.CreateObject(splitString, "System.String");
            return new MethodSnapshot(thisObject, args, result, context.TimeUtcTicks, this.ShouldCaptureStackTraces ? context.GetStackTrace(this._stackTraceCache) : null);
        }
    }
}
