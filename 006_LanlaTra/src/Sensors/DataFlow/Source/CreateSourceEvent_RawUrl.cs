using DalteNo.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;


namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Tags only the query string part of a raw URL and leaves the base path untagged.
    /// </summary>
    public class CreateSourceEvent_RawUrl : ICreateSourceEvent
    {
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // Get the object we're working with
            string target = context.GetSpecifiedObject(rule.Target) as string;

            // We must have a String as this type of source only supports String sources
            if (string.IsNullOrEmpty(target))
            {
                return null;
            }

            // Parse the raw url, removing the base url, and everything before the queryString
            int startChar = target.IndexOf("?");

            // A URL without "?" has no query and produces no source.
            if (startChar < 0)
            {
                return null;
            }
            // startChar is now the first character after "?". For "/a?x=1" it is 3 and the tagged
            // range is 3..5.
            startChar += 1; // Remove the start question mark.

            // IndexOf is at most Length-1, so this is never true; a trailing "?" gives startChar
            // == Length and an empty range.
            if (startChar > target.Length)
            {
                return null;
            }

            // Bail on case where value name is same as value
            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(target))
            {
                // This may be causing an issue with untracked strings on .Net on the heap
                // and are intered
                return null;
            }

            // Check if we've been here before
            // We don't have to worry about nulls because SourceCancelConditionChain checks for it
            if (assessContext.TraceMap.TryGetValue(target, out AssessTrace _))
            {
                return null;
            }

            // Create this here now so we can tweak the event below, but only set the actual values if we
            // aren't dealing with an empty target string
            TagRanges tagRanges = CreateTagRangesForRawUrl(rule, startChar, target.Length - 1);

            AssessEvent sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, target, assessContext);

            // Also add new source event to the map
            SourceTraceHelper.AddSourceTrace(target, sourceEvent, tagRanges, assessContext);

            return new[] { sourceEvent };
        }

        // We want to leave the first part of the Raw Url untagged.  This is most likely the root 
        // application Url, with the query string being more useful to Assess.
        private static TagRanges CreateTagRangesForRawUrl(SourceRule rule, int startIndex, int endIndex)
        {
            var tagRanges = new TagRanges();
            tagRanges.AddTagRange(startIndex, endIndex, "UNTRUSTED");

            foreach (string tag in rule.Tags)
            {
                tagRanges.AddTagRange(startIndex, endIndex, tag);
            }

            return tagRanges;
        }
    }
}
