using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
    /// <summary>
    /// TagCommand for joining, with a comma as the separator
    /// </summary>
    public class JoinCommaTagCommand : BaseJoinTagCommand
    {
        /// <summary>
        /// The string array is parameter 0; the comma adds 1 to each element offset but contributes
        /// no tags.
        /// </summary>
        public JoinCommaTagCommand() : base(0)
        {
        }

        public override TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Get method parameters and create blank tag range to accumulate into
            var stringArray = GetStringArrayParameter(ref context);
            if (stringArray is null)
            {
                return null;
            }

            // Get the tag cooresponding to this value, accumulate it
            // into the results
            return JoinWithSeparatorTagRanges(tracking, stringArray, 0, stringArray.Length, null, 1);
        }
    }
}
