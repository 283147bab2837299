using System.Text;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Tag command for StringBuilder.Append(value): the builder keeps its own tags and the
    /// appended value's tags are placed at the end, where the value now stands.
    /// </summary>
    public class AppendTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (!(context.ThisObject is StringBuilder builder)) return null;

            var value = context.ParamArray.Length > 0 ? context.ParamArray[0] : null;
            var appendedLength = value is char[] chars ? chars.Length : value?.ToString()?.Length ?? 0;

            return AppendTagRanges(tracking, builder.Length - appendedLength, tracking.GetTraceForParameter(0)?.TopEvent.TagRanges);
        }

        /// <summary>
        /// The builder's tags (as they were before the call) with the appended tags shifted to
        /// <paramref name="appendIndex"/>; null when neither carries tags.
        /// </summary>
        internal static TagRanges AppendTagRanges(TrackingContext tracking, int appendIndex, TagRanges appendedTags)
        {
            var thisTrace = tracking.GetTraceForThis();
            if (thisTrace == null && appendedTags == null) return null;

            var tagRanges = new TagRanges();
            if (thisTrace != null)
            {
                tagRanges.AddTagRanges(thisTrace.TopEvent.TagRanges);
            }

            if (appendedTags != null)
            {
                tagRanges.AddAndShiftTagRangeRight(appendedTags, appendIndex);
            }

            return tagRanges;
        }
    }
}
