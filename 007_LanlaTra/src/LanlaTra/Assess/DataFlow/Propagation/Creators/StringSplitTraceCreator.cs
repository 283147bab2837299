/*
 * Spreads the taint of a tracked source string over the string array a split returns. Each
 * non-empty piece is found in the original string in order. The source trace's top-event tag
 * ranges are then cut down to that piece's span. Every piece that still carries tags gets its own
 * trace with one propagation event, and a single plan collects these traces keyed by the piece
 * objects.
 */
using DalteNo.Configurations;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy;
using LanlaTra.Sensors.DataFlow;
using System;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class StringSplitTraceCreator : BaseTraceCreator
    {
        private readonly IStackTraceCache _stackTraceCache;

        public StringSplitTraceCreator(DataFlowRule rule, IAssessContext assessContext,
                                       IConfiguration config, ISnapshotCreator snapshotCreator, IStackTraceCache stackTraceCache)
            : base(rule, assessContext, config, snapshotCreator)
        {
            _stackTraceCache = stackTraceCache;
        }
        /// <summary>
        /// Creates a trace map for all returned strings, keyed off of the
        /// split string that matched.
        /// </summary>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            int searchPos;
            SensorClrObject thisObject;
            SensorClrObject[] arguments;
            TagRanges tagRanges;

            // With no trace for the source string there is nothing to propagate; a non-array
            // target or a non-string source also gives null.
            AssessTrace thisTrace = tracking.GetTraceForThis();
            if (thisTrace == null)
                return null;

            string[] splitStrings = target as string[];
            if (splitStrings == null)
                return null;

            string origString = context.ThisObject as string;
            if (origString == null)
                return null;

            TraceUpdatePlan plan = new TraceUpdatePlan();
            searchPos = 0;
            // The this-object and argument snapshots are built once and shared by every event, and
            // the source is marked tracked because its trace exists.
            thisObject = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo.ClassType);
            thisObject.Tracked = true;
            arguments = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo.ParameterTypes);
            tagRanges = thisTrace.TopEvent.TagRanges;

            for (int i = 0; i < splitStrings.Length; i++)
            {
                // Null or empty pieces cover no characters and are skipped.
                if (string.IsNullOrEmpty(splitStrings[i]))
                    continue;

                // Searching from the end of the previous match maps repeated pieces to successive
                // occurrences. For example, when "ab,ab" splits into "ab" and "ab", the first is
                // found at 0 (searchPos becomes 2) and the second at 3, not at 0 again.
                int index = origString.IndexOf(splitStrings[i], searchPos, StringComparison.Ordinal);
                searchPos = index + splitStrings[i].Length;
                if (index == -1)
                    continue;

                TagRanges newTags = CreateTagRanges(tagRanges, index, splitStrings[i]);
                // A piece lying wholly outside the tagged ranges gets no trace.
                if (!newTags.HasTags())
                    continue;

                MethodSnapshot method = CreateMethodSnapshot(context, splitStrings[i], thisObject, arguments);
                AssessEvent evt = CreatePropagationEvent(tracking, method, newTags);
                AssessTrace result = new AssessTrace(tracking.PreviousTraces, evt);
                // The plan is keyed by the array element itself, so the trace attaches to that
                // exact returned string.
                plan.AddTrace(splitStrings[i], result);
            }
            return plan;
        }

        private AssessEvent CreatePropagationEvent(TrackingContext tracking, MethodSnapshot method, TagRanges newTags)
        {
            AssessEvent assessEvent = new AssessEvent(method, AssessContext.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = newTags
            };
            assessEvent.AddOperationProperty(Rule.Operation);
            return assessEvent;
        }

        private MethodSnapshot CreateMethodSnapshot(DataFlowContext context, string splitString, SensorClrObject thisObject, SensorClrObject[] args)
        {
            // Each event's return value is the piece itself. A stack trace is captured only when
            // the base class setting enables it.
            SensorClrObject returnObject = SnapshotCreator.CreateObject(splitString, "System.String");
            return new MethodSnapshot(thisObject, args, returnObject,
                context.TimeUtcTicks, _shouldCaptureStackTraces ? context.GetStackTrace(_stackTraceCache) : null);
        }

        private static TagRanges CreateTagRanges(TagRanges sourceTagRanges, int pos, string splitString)
        {
            TagRanges newTags = new TagRanges();
            // Subset keeps only the part of the source ranges that falls in the span starting at
            // pos with the piece's length.
            newTags.Subset(sourceTagRanges, pos, splitString.Length);
            return newTags;
        }
    }
}
