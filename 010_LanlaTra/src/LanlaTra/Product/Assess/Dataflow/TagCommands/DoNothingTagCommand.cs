using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// A TagCommand that does nothing. It is used as a placeholder for signatures that are not actually modifying tags.
    /// </summary>
    public class DoNothingTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Returning null means the call adds no tags.
            return null;
        }
    }
}
