using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities.Reflection;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic to
    /// get the index of a char in a string.
    /// </summary>
    public class IndexTagCommand : ITagCommand
    {
        private readonly IObjectAccessorFactory _accessorFactory = new ObjectAccessorFactory();
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IndexTagCommand));

        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            TagRanges tagRanges = null;

            if (tracking.GetTraceForParameter(0) is not { } trace) return null;

            var accessor = _accessorFactory.Create<IndexAccessor>(context.ParamArray[1]);
            if (accessor is not { IsFullyBound: true }) return null;

            // Byte arrays are measured after UTF-8 decoding, so the length is in characters, not
            // bytes.
            var dataLength = GetDataLength(context.ParamArray[0]);
            
            // There is nothing to index from, return null.
            if (dataLength <= 0) return null;

            int index;
            try
            {
                // The offset is resolved against the data length, so an accessor counted from the
                // end maps to a concrete position here.
                index = accessor.GetOffset(dataLength);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Only an out-of-range failure inside the reflected call is treated as "no
                // result"; any other invocation failure is rethrown unchanged.
                if (e?.InnerException is ArgumentOutOfRangeException)
                {
                    Logger.Debug($"{nameof(Execute)} - ArgumentOutOfRangeException: {e.InnerException}");
                    return tagRanges;
                }

                throw;
            }

            // There is nothing to index from, return null.
            if (index < 0) return null;

            // The index lies outside the index of the string, return null.
            if (index >= dataLength) return null;

            // The index is within the index of the source string, subset the trace query tags.
            var tr = new TagRanges();
            // Only ranges covering the element at index tag it; an index of 4 keeps the tags on
            // position 4.
            var tags = trace.TopEvent.TagRanges.GetTagsAtBoundary(index);
            if (tags != null)
            {
                foreach (var tag in tags)
                {
                    tr.AddTagRange(0, 0, tag);
                }
            }
            return tr;
        }

        /// <summary>
        /// Get length of data in dynamic obj
        /// </summary>
        /// <param name="param">A dataflow string object </param>
        /// <returns>Lengh of data as an integer.</returns>
        private static int GetDataLength(object param) =>
            param switch
            {
                string stringBuilder => stringBuilder.Length,
                char[] charArray => charArray.Length,
                byte[] bytes => System.Text.Encoding.UTF8.GetString(bytes).Length,
                _ => 0
            };
    }
}
