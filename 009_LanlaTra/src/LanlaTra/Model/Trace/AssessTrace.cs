/*
 * Keeps an ordered list of AssessEvent objects in which the most recent event is last, and writes
 * a debug dump of each event's tag ranges. Each constructor that takes earlier traces builds a new
 * list from their events and then appends the new event, so those earlier traces are left
 * unchanged. GetTagRangeDebugString visits the events in order. AppendTagRange writes each event's
 * signature and a value chosen by its event type, and AppendTagRangeDictionary then lists that
 * event's ranges grouped by tag. LogTraceTagRanges sends this dump to the debug log and logs any
 * exception as an error.
 */
using System.Collections.Generic;
namespace LanlaTra.Model.Trace
{
    public class AssessTrace
    {
        List<AssessEvent> _events;

        public List<AssessEvent> Events
        {
            get => _events;
            set => _events = value;
        }

        public AssessTrace()
        {
            Events = new List<AssessEvent>();
        }

        public AssessTrace(AssessEvent sourceEvent)
        {
            Events = new List<AssessEvent> {sourceEvent};
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="previousTrace"></param>
        public AssessTrace(AssessTrace previousTrace)
        {
            // The new list shares the same event references, but adding to this trace does not
            // change previousTrace.Events.
            Events = new List<AssessEvent>(previousTrace.Events);
        }

        public AssessTrace(AssessTrace previousTrace, AssessEvent traceEvent)
        {
            Events = new List<AssessEvent>(previousTrace.Events);
            Events.Add(traceEvent);
        }

        /// <summary>
        /// The events of each previous trace are concatenated in list order and duplicates are
        /// kept, so traces [a,b] and [c] with event d give [a,b,c,d].
        /// </summary>
        public AssessTrace(List<AssessTrace> previousTraces, AssessEvent traceEvent)
        {
            Events = new List<AssessEvent>();
            for (int c = 0; c < previousTraces.Count; c++)
                Events.AddRange(previousTraces[c].Events);
            Events.Add(traceEvent);
        }

        /// <summary>
        /// Returns null when Events is empty, or when the public setter has set it to null.
        /// </summary>
        public AssessEvent TopEvent => Events == null || Events.Count == 0
            ? null
            : Events[Events.Count - 1];

        /// <summary>
        /// write debug message about ranges
        /// </summary>
        public void LogTraceTagRanges()
        {
            try
            {
                // The method itself is passed rather than its result, so building the string is
                // left to the logger.
                Common.Logs.Logging.LogDebug(GetTagRangeDebugString);
            }
            catch (System.Exception e)
            {
                Common.Logs.Logging.LogError("Error logging tag ranges. Error:{0}.", e);
            }
        }

        public string GetTagRangeDebugString()
        {
           System.Text.StringBuilder traceString = 
                new System.Text.StringBuilder("Trace TagRanges" + System.Environment.NewLine);

            foreach(var traceEvent in Events)
            {
                traceString = AppendTagRange(traceString, traceEvent);
                traceString.Append(System.Environment.NewLine);
            }

            return traceString.ToString();
        }

        static System.Text.StringBuilder AppendTagRange(System.Text.StringBuilder builder, AssessEvent traceEvent)
        {
            builder = builder.Append("TagRanges after method '");
            builder = builder.Append(traceEvent.Signature);
            builder = builder.AppendLine("'");

            // Labels are right-aligned to 20 characters, so "VALUE: '" (8 characters) gets 12
            // leading spaces.
            builder.Append("VALUE: '".PadLeft(20, ' '));
            // Unlisted event types leave the value after the label empty.
            switch (traceEvent.EventTypeDescription)
            {
                case "TAG":
                case "A2R":
                case "O2R":
                case "P2R":
                    builder.Append(traceEvent.ReturnField.Value);
                    break;
                case "A2O":
                case "P2O":
                    builder.Append(traceEvent.ThisObject.Value);
                    break;
                case "TRIGGER":
                    for(int c = 0; c < traceEvent.Args.Length; c++)
                        if (traceEvent.Args[c].Tracked)
                        {
                            builder.Append(traceEvent.Args[c].Value);
                            // This break leaves only the for loop, so only the first tracked
                            // argument is written.
                            break;
                        }
                    break;
            }
            builder.Append(System.Environment.NewLine);

            AppendTagRangeDictionary(builder, traceEvent);
            return builder;
        }

        static void AppendTagRangeDictionary(System.Text.StringBuilder builder, AssessEvent traceEvent)
        {

            // split tagranges into sub-lists based on tag
            Dictionary<string, List<TagRange>> tagRangeDictionary = new Dictionary<string,List<TagRange>>();

            // Ranges are grouped by tag and keep their original order within each group.
            foreach (TagRange range in traceEvent.TagRanges.TagRangeList)
            {
                if(!tagRangeDictionary.ContainsKey(range.Tag))
                    tagRangeDictionary[range.Tag] = new List<TagRange>();

                tagRangeDictionary[range.Tag].Add(range);
            }

            foreach(string key in tagRangeDictionary.Keys)
            {
                System.Text.StringBuilder rangeBuilder = new System.Text.StringBuilder();
                List<TagRange> ranges = tagRangeDictionary[key];

                rangeBuilder.Append(" (");

                foreach (TagRange range in ranges)
                    rangeBuilder.AppendFormat("{0},{1};", range.Start, range.Stop);
                
                rangeBuilder.Append(")");

                builder.AppendFormat((key + ":  ").PadLeft(20, ' '));
                builder.AppendLine(rangeBuilder.ToString());
            }
        }
    }
}
