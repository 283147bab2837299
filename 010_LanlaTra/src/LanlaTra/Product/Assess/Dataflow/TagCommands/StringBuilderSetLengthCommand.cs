using System.Text;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Clears tag ranges off the target string builder if the new length is zero, and 
    /// accounts for the previous length being shorter than the new length.
    /// </summary>
    public class StringBuilderSetLengthCommand : ITagCommand
    {
        /// <summary>
        /// Command executes based on the new length and old length of the StringBuilder
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public TagRanges Execute(ref DataflowContext context,
                                 TrackingContext tracking)
        {
            // The cast throws if the first parameter is not a boxed int.
            var length = (int) context.ParamArray[0];
            if (length != 0)
            {
                var tagRanges = new TagRanges();
                // Only the first "length" characters keep their tags, e.g. length 4 keeps ranges
                // within 0..3; growing the builder adds no tags.
                tagRanges.Subset(tracking.PreviousTraces[0].TopEvent.TagRanges, 0, length);

                // A result without tags is reported as null rather than as an empty collection.
                return !tagRanges.HasTags() ? null: tagRanges;
            }
                
            // Setting the length to zero clears every tag.
            return null;
        }
    }
}
