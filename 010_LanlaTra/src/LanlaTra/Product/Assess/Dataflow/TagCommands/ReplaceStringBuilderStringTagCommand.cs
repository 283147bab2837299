using System;
using System.Text;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Responds to the instrumentation of StringBuilder.Replace where the oldValue and 
    /// newValue are both String.
    /// </summary>
    public class ReplaceStringBuilderStringTagCommand : ITagCommand
    {
        /// <summary>
        /// Instance of logger to use logging capabilities.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("ReplaceStringBuilderStringTagCommand");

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
            // Either side being tracked is enough: tags can survive from the builder or arrive
            // with the replacement string.
            var newCharsTrace = tracking.GetTraceForParameter(1);
            if(oldCharsTrace == null && 
               newCharsTrace == null)
            {
                return null;
            }
           
            // Wrap logic in try/catch block.
            // Copy the existing tag ranges, and remove ranges where a tag was removed
            var newTagRanges = new TagRanges();
            // A bad cast or a failure while rebuilding ranges is logged rather than raised into
            // the application's call.
            try
            {
                var startIndex = (int) context.ParamArray[2];
                // The fourth parameter is passed through as endIndex to
                // ReplaceStringBuilderString.
                var endIndex = (int) context.ParamArray[3];
                // Handles a zero length builder. See dataflow-24.aspx
                newTagRanges.ReplaceStringBuilderString(
                    oldCharsTrace != null ? oldCharsTrace.TopEvent.TagRanges : new TagRanges(),
                    context.ThisObject as StringBuilder, context.ParamArray[0] as string, 
                    context.ParamArray[1] as string,
                    newCharsTrace != null ? newCharsTrace.TopEvent.TagRanges : new TagRanges(),
                    startIndex, endIndex);
            }
            catch (ArgumentException e)
            {
                // Argument problems come from caller data, so they are logged only at trace level.
                Logger.Trace(e, "User passed bad data to StringBuilder.Replace String, could not update tag ranges");
            }
            catch (Exception e )
            {
                Logger.Error(e,"Failed to update tag ranges for StringBuilder ReplaceString");
            }

            // After a failure the empty collection is still returned, so any previous tags on the
            // builder are dropped.
            return newTagRanges;
        }
    }
}
