/*
 * Computes the tags for a search result from the tagged data in the first parameter. The second
 * parameter is turned into an IndexAccessor, which locates an offset within the data's length. The
 * tags from position 0 through that offset are then returned. Untracked data, an accessor that is
 * not fully bound, unsupported or empty data, and offsets outside the data all yield null.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Utilities.Reflection;
using System;
using System.Reflection;
using System.Text;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class IndexTagCommand : ITagCommand
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(IndexTagCommand));

        /// <summary>
        /// Builds the accessor that interprets the second parameter on each call.
        /// </summary>
        private readonly IObjectAccessorFactory _accessorFactory = new ObjectAccessorFactory();

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            TagRanges resultTags = null;
            AssessTrace trace = tracking.GetTraceForParameter(0);
            if (trace == null)
            {
                return null;
            }

            IndexAccessor accessor = _accessorFactory.Create<IndexAccessor>(context.ParamArray[1]);

            // A null accessor and a partly bound one are handled the same way.
            bool isBound = accessor != null && accessor.IsFullyBound;

            if (!isBound)
            {
                return null;
            }

            var length = GetDataLength(context.ParamArray[0]);
            if (length <= 0)
            {
                return null;
            }

            int offset;
            // Only an ArgumentOutOfRangeException wrapped in a TargetInvocationException is turned
            // into a null result and logged at debug level; any other failure is rethrown to the
            // caller.
            try
            {
                offset = accessor.GetOffset(length);
            }
            catch (TargetInvocationException ex)
            {
                if (ex?.InnerException is ArgumentOutOfRangeException)
                {
                    Logger.Debug($"{nameof(Execute)} - ArgumentOutOfRangeException: {ex.InnerException}");
                    resultTags = null;
                    return resultTags;
                }

                throw;
            }

            if (offset < 0)
            {
                return null;
            }

            if (offset >= length)
            {
                return null;
            }

            resultTags = new TagRanges();
            // The offset is inclusive, so the count is offset + 1; for example, length 10 and
            // offset 3 keep the tags over positions 0..3.
            resultTags.Subset(trace.TopEvent.TagRanges, 0, (offset + 1));
            return resultTags;
        }

        /// <summary>
        /// Measures data in characters, so offsets line up with character positions.
        /// </summary>
        private static int GetDataLength(object param)
        {
            if (param is string str)
            {
                return str.Length;
            }

            if (param is char[] cArr)
            {
                return cArr.Length;
            }

            if (param is byte[] bArr)
            {
                // Bytes are counted as decoded UTF-8 characters, so a three-byte character counts
                // as 1.
                return Encoding.UTF8.GetString(bArr).Length;
            }

            // Any other type yields 0, which makes Execute return null.
            return 0;
        }
    }
}
