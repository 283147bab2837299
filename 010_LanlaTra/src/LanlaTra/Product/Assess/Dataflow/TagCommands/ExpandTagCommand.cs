using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// For methods which are just strict expansions where the output is always the string length, then we can use 
    /// this explicit command which does not require a signature to be present.
    /// 
    /// We use this for StringBuilder::toString.
    /// 
    /// We also use this for StringReader::read(CharSequence, int, int).
    /// </summary>
    public class ExpandTagCommand : ITagCommand
    {
        // Data Members
        private readonly DataPointer[] _sources;

        /// <summary>
        /// Create a new ExpandTagCommand.
        /// </summary>
        public ExpandTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        /// <inheritdoc />
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            TagRanges sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTags == null || !sourceTags.HasTags())
            {
                return null;
            }

            // Only string and byte array results get tags. Any other return type produces none.
            if (context.ReturnObject is string returnedStr)
            {
                return ExpandTags(sourceTags, returnedStr.Length);
            }

            if (context.ReturnObject is byte[] returnedBytes)
            {
                return ExpandTags(sourceTags, returnedBytes.Length);
            }

            return null;
        }

        private TagRanges ExpandTags(TagRanges sourceTags, int length)
        {
            var expandedTags = new TagRanges();

            // Stop is inclusive, so a result of length n is covered by 0..n-1. Every source tag
            // covers the whole result.
            int end = length - 1;
            for (int i = 0; i < sourceTags.TagRangeList.Count; i++)
            {
                TagRange tagRange = sourceTags.TagRangeList[i];
                expandedTags.AddTagRange(0, end, tagRange.Tag);
            }
            
            return expandedTags;
        }
    }
}
