using System.Text;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Tag command for the StringBuilder.Append overloads whose argument is not the appended text
    /// itself (pointers, spans, formatted values): the text the builder received comes in the
    /// context's metadata, and the argument's tags are placed where that text now stands.
    /// </summary>
    public class AppendMetadataTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (!(context.ThisObject is StringBuilder builder)) return null;
            if (!(context.Metadata is string appended)) return null;

            return AppendTagCommand.AppendTagRanges(tracking, builder.Length - appended.Length, tracking.GetTraceForParameter(0)?.TopEvent.TagRanges);
        }
    }
}
