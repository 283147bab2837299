namespace LanlaTra.Model.Trace.SpanRoot
{
    using System;

    /// <summary>
    ///  Assessment events represent parameters passed to methods to find instances of
    ///  trusted data being used in vulnerable ways such as SQL queries.
    ///  Keeping this information allows us to rapidly identify
    ///  the location in the data where the user data was used and tainted. To make things
    ///  much more efficient, .Net methods are recognized (URLDecoder) to tag the output
    ///  string, which indicates the source category that the original trusted data was from.
    ///  These tags are used to index the position and character. We see situations where there
    ///  are multiple levels of method telemetry that affect the tagging. For example, replace badstring
    ///  with goodstring. The replace method tags the string. Replace source remove source and insert
    ///  a tag range from the replacement. *** So this is a vital part of the configuration, identifying
    ///  the methods that activate the parameter tagging and methods for transforming the string as the
    ///  tag ranges change. The other aspect is to record the tagging structure for each string data member.
    ///  This includes String1 which is the .Net method location, Index 2 which is the character start in the tagged location and
    ///  character start in the target data and Index 3 which is the length.
    /// </summary>
    public class SpanRootAssessEvent : AssessEvent
    {
        public SpanRootAssessEvent(Tuple<long, int, int> spanRootKey, AssessEvent assessEvent)
        {
            // The span event gets a fresh list holding only the parts of the source event's ranges
            // that fall within the keyed section.
            TagRanges = new TagRanges();
            // Item2 is taken as the start and Item3 as the length of that section; Item1 is not
            // used here.
            TagRanges.Subset(assessEvent.TagRanges, spanRootKey.Item2, spanRootKey.Item3);
            ObjectId = assessEvent.ObjectId;
        }
    }
}
