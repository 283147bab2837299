using System.Text;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Tag command for StringBuilder.Append(value, startIndex, count): only the tags of the
    /// appended slice of the value are placed at the end of the builder.
    /// </summary>
    public class AppendSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (!(context.ThisObject is StringBuilder builder)) return null;
            if (context.ParamArray.Length < 3 || !(context.ParamArray[1] is int startIndex) || !(context.ParamArray[2] is int count)) return null;

            TagRanges appendedTags = null;
            var valueTrace = tracking.GetTraceForParameter(0);
            if (valueTrace != null)
            {
                appendedTags = new TagRanges();
                appendedTags.Subset(valueTrace.TopEvent.TagRanges, startIndex, count);
            }

            return AppendTagCommand.AppendTagRanges(tracking, builder.Length - count, appendedTags);
        }
    }
}
