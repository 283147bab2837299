using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Responds to the instrumentation of String.Replace where the oldValue and 
    /// newValue are both Char.
    /// </summary>
    public class ReplaceCharTagCommand : ITagCommand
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
            var trace = tracking.GetTraceForThis();
            if (trace == null)
            {
                return null;
            }

            // A char will only have one character and length, and will never include the old
            // char again since this method only runs if a match is found.
            var thisObject = context.ThisObject as string;
            var newTagRanges = new TagRanges();
            // The scan covers the whole original string, from index 0 through its full length,
            // comparing it with the returned string.
            newTagRanges.ReplaceChar(trace.TopEvent.TagRanges, thisObject, context.ReturnObject as string, 0, thisObject.Length);
            
            return newTagRanges;
        }
    }
}
