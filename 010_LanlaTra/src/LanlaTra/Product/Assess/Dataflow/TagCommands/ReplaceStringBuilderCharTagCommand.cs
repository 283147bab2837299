using System;
using System.Text;
using DalteNo.Policy.Dataflow;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Responds to the instrumentation of StringBuilder.Replace where the oldValue and 
    /// newValue are both Char.
    /// </summary>
    public class ReplaceStringBuilderCharTagCommand : ITagCommand
    {
        /// <summary>
        /// Instance of logger to use logging capabilities.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("ReplaceStringBuilderCharTagCommand");

        /// <summary>
        /// Executes the instrumenting action.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns>tag ranges of the target object</returns>
        public TagRanges Execute(ref DataflowContext context, 
                                 TrackingContext tracking)
        {
            // Copy the existing tag ranges, and remove ranges where a tag was removed
            var trace = tracking.GetTraceForThis();
            if (trace == null)
            {
                return null;
            }

            // Prepare to collect new tag ranges
            var newTagRanges = new TagRanges();

            // A bad cast or a failure inside ReplaceStringBuilderChar is logged instead of being
            // thrown into the instrumented call.
            try
            {
                var oldChar = (char) context.ParamArray[0];
                // Parameter 1, the new char, is not read; only the old char and the start and
                // count decide the change.
                var startIndex = (int) context.ParamArray[2];
                var count = (int) context.ParamArray[3];
                newTagRanges.ReplaceStringBuilderChar(trace.TopEvent.TagRanges, context.ThisObject as StringBuilder, oldChar, startIndex, count);
            }
            catch (ArgumentException e)
            {
                // Argument problems come from the application's own arguments, so they are logged
                // only at trace level.
                Logger.Trace(e, "User passed bad data to StringBuilder.Replace Char, could not update tag ranges");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to update tag ranges for StringBuilder ReplaceChar");
            }

            // After a failure the empty collection is still returned, so the builder ends up with
            // no tags rather than the old ones.
            return newTagRanges;
        }
    }
}
