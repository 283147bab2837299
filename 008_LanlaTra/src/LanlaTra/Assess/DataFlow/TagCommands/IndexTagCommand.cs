/*
 * Propagates tags to a single element read by index from a string, char array or byte array.
 * Execute takes the trace of parameter 0 and builds an IndexAccessor from parameter 1. It resolves
 * the offset against the length from GetDataLength and copies the tags covering that offset onto a
 * 0..0 range in the result.
 */
using System;
using System.Text;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Reflection;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Implements tag munging logic triggered from a indexing operation
    /// </summary>
    public class IndexTagCommand : ITagCommand
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("IndexTagCommand");
        private readonly IObjectAccessorFactory _accessorFactory = new ObjectAccessorFactory();

        /// <summary>
        /// Tags the indexed element with the source's tags at the resolved
        /// index.
        /// </summary>
        public Model.Trace.TagRanges Execute(ref Sensors.DataFlow.DataFlowContext context, TrackingContext tracking)
        {
            Model.Trace.TagRanges result = null;

            // Without a trace on the indexed object there is nothing to propagate, so the result
            // stays null.
            var trace = tracking.GetTraceForParameter(0);
            if (trace != null)
            {
                var accessor = _accessorFactory.Create<IndexAccessor>(context.ParamArray[1]);
                // Only a fully bound accessor is asked for an offset; otherwise the result stays
                // null.
                if (accessor != null && accessor.IsFullyBound)
                {
                    var dataLength = GetDataLength(context.ParamArray[0]);
                    if (dataLength > 0)
                    {
                        int index;
                        try
                        {
                            // An out-of-range index arrives as an ArgumentOutOfRangeException
                            // wrapped in a TargetInvocationException. It is logged, and the
                            // command yields null.
                            index = accessor.GetOffset(dataLength);
                        }
                        catch (System.Reflection.TargetInvocationException ex)
                        {
                            if (ex?.InnerException is ArgumentOutOfRangeException)
                            {
                                Logger.Debug($"{nameof(Execute)} - ArgumentOutOfRangeException: {ex.InnerException}");
                                return null;
                            }
                            // Any other wrapped failure is rethrown with its original stack.
                            throw;
                        }

                        // An offset outside 0..dataLength-1 leaves the result null. A valid offset
                        // with no covering tags gives an empty TagRanges.
                        if (index >= 0 && index < dataLength)
                        {
                            result = new Model.Trace.TagRanges();
                            // Only ranges covering the indexed position tag the element. For
                            // example, index 4 keeps the tags over position 4 only.
                            var tags = trace.TopEvent.TagRanges.GetTagsAtBoundary(index);
                            if (tags != null)
                            {
                                foreach (var tag in tags)
                                {
                                    // Each tag is placed at 0..0 because the result describes the
                                    // single indexed element, not the source's positions.
                                    result.AddTagRange(0, 0, tag);
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        private static int GetDataLength(object param)
        {
            if (param is string paramString)
            {
                return paramString.Length;
            }

            if (param is char[] paramChars)
            {
                return paramChars.Length;
            }

            if (param is byte[] paramBytes)
            {
                // Bytes are measured after UTF-8 decoding, so the length counts characters; a
                // two-byte UTF-8 character counts as one.
                return Encoding.UTF8.GetString(paramBytes).Length;
            }

            // Any other type gives 0, which makes Execute return null.
            return 0;
        }
    }
}
