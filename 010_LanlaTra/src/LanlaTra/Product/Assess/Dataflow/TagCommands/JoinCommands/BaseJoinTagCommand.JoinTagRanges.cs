using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
    public abstract partial class BaseJoinTagCommand
    {
        /// <summary>
        /// For string.Join(separator, values) and string.Join(separator, values, startIndex, count):
        /// the elements' tags shifted past the separators before them, with the separator's own
        /// tags between the elements. A null or empty separator takes no room.
        /// </summary>
        protected TagRanges JoinTagRanges(ref DataflowContext context, TrackingContext tracking, int separatorParameterIndex, string[] stringArray, int arrayIndex, int arrayCount)
        {
            var separator = context.ParamArray[separatorParameterIndex] as string;
            var separatorLength = string.IsNullOrEmpty(separator) ? 0 : separator.Length;
            var separatorTagRanges = tracking.GetTraceForParameter(separatorParameterIndex)?.TopEvent.TagRanges;

            return JoinWithSeparatorTagRanges(tracking, stringArray, arrayIndex, arrayCount, separatorTagRanges, separatorLength);
        }
    }
}
