/*
 * Holds one trace as an ordered list of events, oldest first. Each constructor builds a new list,
 * copying earlier traces' events and appending any new event at the end, so TopEvent reads the
 * most recent one. ToJson passes the list through EventConverter and then the JSON serializer. The
 * debug string writes a block per event: a value line, an index line, then one line per tag with
 * that tag's ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Utilities;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.Model.EventCapture;

namespace LanlaTra.Model.Trace
{
    // This class is essentially a wrapper for the traditional event list used by several Trigger methods in the Agent.

    public class AssessTrace
    {
        /// <summary>
        /// The setter can assign null; TopEvent checks for that, but the debug and copy paths do
        /// not.
        /// </summary>
        public List<AssessEvent> Events { get; set; }
        
        public AssessTrace()
        {
            Events = new List<AssessEvent>();
        }

        // convenience constructor
        public AssessTrace(AssessEvent sourceEvent)
        {
            this.Events = new List<AssessEvent>() {sourceEvent};
        }
        
        // copy constructor
        public AssessTrace(AssessTrace previousTrace)
        {
            // A new list means later Add calls on this trace leave previousTrace's list unchanged.
            this.Events = new List<AssessEvent>(previousTrace.Events);
        }

        // construct a new trace from an earlier trace with one event added
        public AssessTrace(AssessTrace previousTrace, AssessEvent traceEvent)
        {
            this.Events = new List<AssessEvent>(previousTrace.Events);
            this.Events.Add(traceEvent);
        }
        
        // construct a new trace from multiple earlier traces with one event added
        public AssessTrace(List<AssessTrace> previousTraces, AssessEvent traceEvent)
        {
            this.Events = new List<AssessEvent>();
            // Events are joined in the order of previousTraces, with no duplicates removed. For
            // example, traces [a,b] and [c] with traceEvent d give [a,b,c,d]. An empty
            // previousTraces list gives just [d].
            for (var i = 0; i < previousTraces.Count; i++)
            {
                this.Events.AddRange(previousTraces[i].Events);
            }
            this.Events.Add(traceEvent);
        }

        public AssessEvent TopEvent
        {
            get
            {
                if (Events == null || Events.Count == 0) {
                    return null;
                }
                // The last element is the newest event, because every constructor appends at the
                // end.
                return Events[Events.Count-1];
            }
        }

        public string ToJson()
        {
            try
            {
                // Any failure during conversion or serialization is logged, and the method returns
                // an empty string instead of throwing.
                return DalteNo.Utilities.JsonUtil.SerializeObject(EventConverter.Convert(Events));
            }
            catch (Exception e)
            {
                Logging.LogVerbose($"Error converting trace to json, error: {e}");
            }
            return String.Empty;
        }
        
        public void LogTraceTagRanges()
        {
            try
            {
                Logging.LogWithNewLines(LoggingLevel.TRACE, this.GetTagRangeDebugString());
            }
            catch (Exception e)
            {
                Logging.LogError("Error logging tag ranges. Error:{0}.", e);
            }
        }

        public string GetTagRangeDebugString()
        {
            var stringBuilder = new StringBuilder("Trace TagRanges" + Environment.NewLine);
            foreach (var traceEvent in Events)
            {
                AppendTrackedValueAndTagsForEvent(stringBuilder, traceEvent);
                stringBuilder.Append(Environment.NewLine);
            }

            return stringBuilder.ToString();
        }

        private static StringBuilder AppendTrackedValueAndTagsForEvent(StringBuilder sb, AssessEvent e)
        {
            sb.Append("TagRanges after method '");
            sb.Append(e.Signature);
            sb.AppendLine("'");

            sb.Append("VALUE: '".PadLeft(20, ' '));

            // The event type decides which value is shown. The return value is used for the *2R
            // and TAG types, the instance value for P2O and A2O, and the first tracked argument
            // for TRIGGER. Any other type leaves the VALUE line with only its label.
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
                    // Only the first tracked argument is printed; the inner break leaves the for
                    // loop.
                    for (var i = 0; i < e.Args.Length; i++)
                    {
                        if (e.Args[i].Tracked) {
                            sb.Append(e.Args[i].Value);
                            break;
                        }
                    }
                    break;
            }

            // end the "value line"
            sb.Append(Environment.NewLine);
            
            // second line contains the index numbers
            AppendTagRanges(sb, e);
            
            return sb;
        }

        private static void AppendTagRanges(StringBuilder sb, AssessEvent e)
        {
            // sbField is never filled, so the INDEX line holds only its padded label.
            var sbField = new StringBuilder();

            sb.AppendFormat("INDEX:  ".PadLeft(20, ' '));
            sb.AppendLine(sbField.ToString());

            // now group all TagRanges for each given tag into a comma delimited string
            var tagDict = new Dictionary<string, List<TagRange>>();
            // Ranges are grouped by tag, keeping their encounter order within each tag. For
            // example, (0,3,A), (5,7,B), (8,9,A) give A's list as "(0,3;8,9;)".
            foreach (var tr in e.TagRanges.TagRangeList)
            {
                if (!tagDict.ContainsKey(tr.Tag))
                {
                    tagDict[tr.Tag] = new List<TagRange>();
                }

                tagDict[tr.Tag].Add(tr);
            }

            for (var i = 0; i < tagDict.Keys.Count; i++)
            {
                var tag = tagDict.Keys.ToList()[i];
                var sbTag = new StringBuilder();
                var trl = tagDict[tag];
                sbTag.Append(" (");
                foreach (var tr in trl)
                {
                    sbTag.AppendFormat("{0},{1};", tr.Start, tr.Stop);
                }

                sbTag.Append(")");

                // The tag label is left-padded to 20 characters so it lines up with the VALUE and
                // INDEX labels.
                sb.AppendFormat((tag + ":  ").PadLeft(20, ' '));
                sb.AppendLine(sbTag.ToString());
            }
        }
    }
}
