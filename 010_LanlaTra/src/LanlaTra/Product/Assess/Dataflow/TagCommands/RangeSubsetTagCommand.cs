/*
 * Builds tag ranges for a value cut out of parameter 0, where parameter 1 is a range object read
 * through an accessor. Execute takes the source trace, measures the source with GetDataLength, and
 * resolves the range against that length into an offset and length. It then copies the source's
 * top-event tag ranges for just that window. Any step that cannot produce a usable window returns
 * null, meaning no tags.
 */
using System;
using System.Reflection;
using System.Text;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Adds tag ranges by constructing them from a RangeAccessor
    /// </summary>
    public class RangeSubsetTagCommand : ITagCommand
    {
        private readonly IObjectAccessorFactory
            _rangeAccessorFactory = new ObjectAccessorFactory();

        /// <summary>
        /// Subsets the source tag ranges to simulate what the ranges would look after a Substring, etc API call.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        public TagRanges Execute(ref DataflowContext context, 
                                 TrackingContext tracking)
        {
            var traceParameter = tracking.GetTraceForParameter(0);
            if (traceParameter == null)
            {
                return null;
            }

            var dataLength = GetDataLength(context.ParamArray[0]);
            // Zero covers both empty data and any parameter type that GetDataLength does not
            // recognise.
            if (dataLength <= 0)
            {
                return null;
            }

            var rangeAccessor = _rangeAccessorFactory.Create<RangeAccessor>(context.ParamArray[1]);
            if(rangeAccessor == null  || 
               !rangeAccessor.IsFullyBound)
            {
                return null;
            }

            (int Offset, int Length) actualRange;
            try
            {
                // Errors from this call arrive wrapped in TargetInvocationException. Only an inner
                // ArgumentOutOfRangeException is treated as "no result"; any other error is
                // rethrown.
                actualRange = rangeAccessor.GetOffsetAndLength(dataLength);
            }
            catch (TargetInvocationException e)
            {
                var innerException = e?.InnerException;

                if (innerException is ArgumentOutOfRangeException)
                {
                    return null;
                }

                throw;
            }

            // A zero-length window holds no characters, so there are no tags to carry over.
            if (actualRange.Length == 0)
            {
                return null;
            }

            var resultTags = new TagRanges();
            resultTags.Subset(traceParameter.TopEvent.TagRanges, actualRange.Offset, actualRange.Length);
            return resultTags;
        }

        private static int GetDataLength(object param)
        {
            if (param is string strParam)
            {
                return strParam.Length;
            }

            if (param is char[] charArrayParam)
            {
                return charArrayParam.Length;
            }

            if (param is byte[] byteArrayParam)
            {
                // Bytes are measured by their decoded UTF-8 character count, not their byte count.
                // For example, the two bytes C3 A9 decode to one character, giving 1.
                return Encoding.UTF8.GetString(byteArrayParam).Length;
            }

            return 0;
        }
    }
}
