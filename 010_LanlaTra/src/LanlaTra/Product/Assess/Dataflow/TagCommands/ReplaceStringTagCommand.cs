using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Responds to the instrumentation of String.Replace where the oldValue and 
    /// newValue are both String.
    /// </summary>
    public class ReplaceStringTagCommand : ITagCommand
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
            // Get the tags for the oldChars and the newChars being copied
            var oldCharsTrace = tracking.GetTraceForThis();
            // Either the source string or the replacement may be tracked; a missing side is
            // treated as having no tags.
            var newCharsTrace = tracking.GetTraceForParameter(1);
            // Only when neither side is tracked is there nothing to propagate.
            if(oldCharsTrace == null && 
               newCharsTrace == null)
            {
                return null;
            }

            // Copy the existing tag ranges, and remove ranges where a tag was removed
            var newTagRanges = new TagRanges();
            // Handles a zero length builder. See dataflow-24.aspx
            newTagRanges.ReplaceString(
                oldCharsTrace != null ? oldCharsTrace.TopEvent.TagRanges : new TagRanges(), 
                context.ThisObject as string, context.ParamArray[0] as string, 
                context.ParamArray[1] as string,
                newCharsTrace != null ? newCharsTrace.TopEvent.TagRanges : new TagRanges());
            // The result is a new collection; the traces' own ranges are passed in, not changed
            // here.
            return newTagRanges;
        }
     }
}
