using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This is a special tag command in which the input argument specifies the portion of the output that should
    /// be tagged.
    /// 
    /// Used for [DynamicSignature] copyTo methods where the sources are declared in code instead of as source parameter objects.
    /// 
    /// This was first used for StringBuilder.CopyTo
    /// </summary>
    public class CopyToTagCommand : ITagCommand
    {
        /// <inheritdoc />
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            AssessTrace thisTrace = tracking.GetTraceForThis();
            if (thisTrace == null)
            {
                return null;
            }

            // Arguments are read by fixed position: 0 is the source offset, 2 is the destination
            // offset and 3 is the count. The unboxing casts throw if any of these is not an int.
            int srcOffset = (int) context.ParamArray[0];
            int length = (int)context.ParamArray[3];
            int destOffset = (int) context.ParamArray[2];
            var subset = new TagRanges();
            // Only the tags inside the copied window of the receiver are carried over. If none
            // fall inside it, no tags are returned.
            subset.Subset(thisTrace.TopEvent.TagRanges, srcOffset, length);
            if(!subset.HasTags())
            {
                return null;
            }

            var fTags = new TagRanges();
            // The window is moved to its place in the destination. With source offset 2,
            // destination offset 5 and a tagged range 2..3, the range ends up at 5..6.
            fTags.AddAndShiftTagRangeRight(subset, destOffset);
            return fTags;
        }
    }
}
