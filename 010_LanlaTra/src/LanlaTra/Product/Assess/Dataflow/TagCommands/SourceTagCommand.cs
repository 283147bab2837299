using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Responds to the instrumentation of Process.Start. This command track
    /// the string arguments of the process being created.
    /// </summary>
    public class SourceTagCommand : ITagCommand
    {
        /// <summary>
        /// Executes the instrumenting action.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns>tag ranges of the target object</returns>
        public TagRanges Execute(ref DataflowContext context,
                                 TrackingContext tracking)
        {
            // The {0} parameter is stored in ReturnObject (as sparkle erroneously
            // records the return object as the first parameter. 
            var returnValueTrace = tracking.GetTraceForThis();
            // No tags on this trace means none to carry into the result.
            if (returnValueTrace == null)
            {
                return null;
            }

            var returnValue = context.ReturnObject as string;
            // An empty result cannot hold a range, since 0..-1 would be invalid.
            if (string.IsNullOrEmpty(returnValue))
            {
                return null;
            }

            var toLength = returnValue.Length - 1;
            var newTagRanges = new TagRanges();

            var thisTagRanges = returnValueTrace.TopEvent.TagRanges;
            for (var i = 0; i < thisTagRanges.TagRangeList.Count; i++)
            {
                var tagRange = thisTagRanges.TagRangeList[i];
                // Each tag is spread over the whole returned string, e.g. 0..7 for eight
                // characters, whatever span it had before.
                newTagRanges.AddTagRange(0, toLength, tagRange.Tag);
            }                

            return newTagRanges;
        }
    }
}
