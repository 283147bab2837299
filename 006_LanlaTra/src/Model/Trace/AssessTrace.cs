/*
 * Keeps one taint-flow path as an ordered list of events, where the last entry is the newest step
 * and is exposed as TopEvent. The constructors start an empty or single-event trace, copy one
 * earlier trace, or merge several earlier traces and then append the new event. Each of them
 * builds a fresh list, so appending to the new trace leaves the earlier traces' lists unchanged,
 * although the event objects themselves are shared. The debug helpers print, for each event in
 * order, its signature, the tracked value and its tag ranges grouped by tag.
 */
using DalteNo.Logs;
using LanlaTra.Model.EventCapture;
using System;
using System.Collections.Generic;
using System.Text;

namespace LanlaTra.Model.Trace
{
    public class AssessTrace
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AssessTrace()
        {
            Events = new List<AssessEvent>();
        }

        public AssessTrace(AssessEvent sourceEvent)
        {
            Events = new List<AssessEvent> { sourceEvent };
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="previousTrace"></param>
        public AssessTrace(AssessTrace previousTrace)
        {
            // The new trace gets a new list with the same event references, so events added here
            // do not appear in previousTrace.
            Events = new List<AssessEvent>(previousTrace.Events);
        }

        // Create a copy of the original values (not a copy of the referenced object)
        public AssessTrace(AssessTrace previousTrace, AssessEvent traceEvent)
        {
            Events = new List<AssessEvent>(previousTrace.Events);
            Events.Add(traceEvent);
        }

        /// <summary>
        /// This constructor accepts a list of traces and creates a new list with all traces + traceEvent at end
        /// </summary>
        /// <param name="previousTraces">Existing traces</param>
        /// <param name="traceEvent">New Event to add to trace</param>
        public AssessTrace(List<AssessTrace> previousTraces, AssessEvent traceEvent)
        {
            Events = new List<AssessEvent>();
            for (int i = 0; i < previousTraces.Count; i++)
			{
                // Events are concatenated in list order, with no removal of duplicates. For
                // example, traces [a,b] and [c] plus event d give [a,b,c,d].
                Events.AddRange(previousTraces[i].Events);
            }

            Events.Add(traceEvent);
        }

        /// <summary>
        /// Most recent event added to this trace
        /// </summary>
        public AssessEvent TopEvent
        {
            get
            {
                // An empty trace has no top event, so callers must handle a null result.
                if (Events == null || Events.Count == 0)
                {
                    return null;
                }

                return Events[Events.Count - 1];
            }
        }

        /// <summary>
        /// List of events in this trace
        /// </summary>
        public List<AssessEvent> Events { get; set; }


        public void LogTraceTagRanges()
        {
            // Any exception thrown while building the debug string is logged as an error here and
            // is not passed to the caller.
            try
            {
                Logging.LogDebug(GetTagRangeDebugString);
            }
            catch (Exception ex)
            {
                Logging.LogError("Error logging tag ranges. Error:{0}.", ex);
            }
        }

        public string GetTagRangeDebugString()
        {
            StringBuilder sb = new StringBuilder($"Trace TagRanges{Environment.NewLine}");
            foreach (AssessEvent traceEvent in Events)
            {
                sb = AppendTrackedValueAndTagsForEvent(sb, traceEvent);
                sb.Append(Environment.NewLine);

            }
            return sb.ToString();
        }

        private static StringBuilder AppendTrackedValueAndTagsForEvent(StringBuilder sb, AssessEvent e)
        {
            sb.Append("TagRanges after method '");
            sb.Append(e.Signature);
            sb.AppendLine("'");
            sb.Append("VALUE: '".PadLeft(20, ' '));
            // The printed value depends on the event kind: the return value for the R kinds and
            // TAG, the this object for P2O and A2O, and the first tracked argument for TRIGGER.
            // Any other kind leaves VALUE empty.
            switch (e.EventTypeDescription)
            {
                case "P2R":
                case "A2R":
                case "O2R":
                case "TAG":
                    sb.Append(e.ReturnField.Value);
                    break;
                case "P2O":
                case "A2O":
                    sb.Append(e.ThisObject.Value);
                    break;
                case "TRIGGER":
                    for (int i = 0; i < e.Args.Length; i++)
                    {
                        SensorClrObject arg = e.Args[i];
                        if (arg.Tracked)
                        {
                            sb.Append(arg.Value);
                            // This break leaves only the for loop, so at most one tracked argument
                            // is printed.
                            break;
                        }
                    }

                    break;
                default:

                    break;
            }
            sb.Append(Environment.NewLine);

            AppendTagRanges(sb, e);

            return sb;
        }

        private static void AppendTagRanges(StringBuilder sb, AssessEvent e)
        {

            // Ranges are grouped by tag so that each tag is printed once. For example, (0,3,"A")
            // and (5,7,"A") give one line, "A:  (0,3;5,7;)".
            var tagRangeMap = new Dictionary<string, List<TagRange>>();

            foreach (TagRange tagRange in e.TagRanges.TagRangeList)
            {
                if (!tagRangeMap.ContainsKey(tagRange.Tag))
                {
                    tagRangeMap[tagRange.Tag] = new List<TagRange>();
                }
                tagRangeMap[tagRange.Tag].Add(tagRange);
            }

            foreach (string tag in tagRangeMap.Keys)
            {
                var tagRangeSb = new StringBuilder();

                List<TagRange> rangeList = tagRangeMap[tag];
                tagRangeSb.Append(" (");
                foreach (TagRange range in rangeList)
                {
                    tagRangeSb.AppendFormat("{0},{1};", range.Start, range.Stop);
                }
                tagRangeSb.Append(")");

                // The tag label is padded on the left to 20 characters so that it lines up under
                // the VALUE label.
                sb.AppendFormat($"{tag}:  ".PadLeft(20, ' '));
                sb.AppendLine(tagRangeSb.ToString());
            }
        }
    }
}
