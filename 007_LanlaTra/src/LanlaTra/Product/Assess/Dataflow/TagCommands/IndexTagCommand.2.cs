/*
 * Works out the tags that survive an index-based access into a tracked string, char array or byte
 * array. It takes the trace for the first argument, builds an IndexAccessor from the second, and
 * measures the data length. The accessor then turns that length into an offset, and the tags from
 * position 0 through that offset are kept. Any failed step returns null rather than a partial
 * result.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Utilities.Reflection;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class IndexTagCommand : ITagCommand
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IndexTagCommand));

        private readonly IObjectAccessorFactory _accessorFactory = new ObjectAccessorFactory();

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForParameter(0);
            if (trace == null)
            {
                return null;
            }

            // A null accessor, or one that is not fully bound, ends with no tags.
            var accessor = _accessorFactory.Create<IndexAccessor>(context.ParamArray[1]);
            if (accessor == null || !accessor.IsFullyBound)
            {
                return null;
            }

            var dataLength = GetDataLength(context.ParamArray[0]);
            if (dataLength <= 0)
            {
                return null;
            }

            int offset;
            try
            {
                // The offset is computed through reflection, so an out-of-range index arrives
                // wrapped in a TargetInvocationException. Only that inner exception type is
                // handled here; any other failure is rethrown.
                offset = accessor.GetOffset(dataLength);
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                if (!(tie?.InnerException is ArgumentOutOfRangeException))
                {
                    throw;
                }

                Logger.Debug($"{nameof(Execute)} - ArgumentOutOfRangeException: {tie.InnerException}");
                // This is valid if the user chooses an offset at the edge
                return null;
            }

            // This guards against accessors that return a position outside the data without
            // throwing.
            if (offset < 0 || offset >= dataLength)
            {
                return null;
            }

            var destinationTagRanges = new TagRanges();
            // The third argument is a length, so adding one keeps the offset itself: an offset of
            // 4 keeps positions 0 to 4.
            destinationTagRanges.Subset(
                trace.TopEvent.TagRanges,
                0,
                offset + 1);

            return destinationTagRanges;
        }

        private static int GetDataLength(object param)
        {
            switch (param)
            {
                case string stringParam:
                    return stringParam.Length;
                case char[] charArrayParam:
                    return charArrayParam.Length;
                case byte[] byteArrayParam:
                    // Byte arrays are measured by their UTF-8 decoded character count, not their
                    // byte count.
                    return System.Text.Encoding.UTF8.GetString(byteArrayParam).Length;
                default:
                    // Any other type gives 0, which Execute treats as nothing to tag.
                    return 0;
            }
        }
    }
}
