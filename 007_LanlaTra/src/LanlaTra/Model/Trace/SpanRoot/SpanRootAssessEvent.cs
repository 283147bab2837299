using System;
using System.Linq;

namespace LanlaTra.Model.Trace.SpanRoot
{
    /// <summary>
    /// This class represents an assess event for a span root.
    /// 
    /// Span root's are uniquely different from other AssessEvents in that the operation may call for a logical subset.
    /// </summary>
    public class SpanRootAssessEvent : AssessEvent
    {
        /// <summary>
        /// Constructor for creating a subset for DST root 
        /// </summary>
        /// <param name="spanRootKey"></param>
        /// <param name="assessEvent"></param>
        public SpanRootAssessEvent(Tuple<long, int, int> spanRootKey, AssessEvent assessEvent) {
            // The event starts with empty ranges, so only the slice described by the key is
            // tagged.
            TagRanges = new TagRanges();
            
            // Item2 of the key is the start and Item3 is the length of the slice taken from the
            // source event's ranges.
            TagRanges.Subset(assessEvent.TagRanges, spanRootKey.Item2, spanRootKey.Item3);
            ObjectId = assessEvent.ObjectId;
        }
    }
}
