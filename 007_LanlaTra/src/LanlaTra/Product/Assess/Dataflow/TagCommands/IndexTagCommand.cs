/*
 * Works out the tags for a value read at a computed index from a string, char array or byte array.
 * It resolves the index through an IndexAccessor built from the second argument and checks it
 * against the data length. It then returns the first argument's tags from position 0 through that
 * index. An unbound accessor, empty or unknown data, an out-of-range index or a range error inside
 * the accessor yields null.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities.Reflection;
using System.Reflection;
using System.Text;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Method:   int MethodParam.Index[int index]
    /// Commands: MethodParam =&gt; IndexTagCommand =&gt; Return
    /// </summary>
    public class IndexTagCommand : ITagCommand
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("IndexTagCommand");

        /// <summary>
        /// Created per command instance and used only to build the IndexAccessor in Execute.
        /// </summary>
        private readonly IObjectAccessorFactory _accessorFactory = new ObjectAccessorFactory();

        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            for (var methodParamTrace = tracking.GetTraceForParameter(0); methodParamTrace != null; methodParamTrace = null)
            {
                var returnChangeObj = _accessorFactory.Create<IndexAccessor>(context.ParamArray[1]);
                if (returnChangeObj == null || !returnChangeObj.IsFullyBound)
                {
                    return null;
                }

                var dataLength = GetDataLength(context.ParamArray[0]);

                if (dataLength <= 0)
                {
                    return null;
                }

                int index;
                try
                {
                    // A TargetInvocationException wrapping ArgumentOutOfRangeException is logged
                    // at debug level and treated as no result; any other is rethrown.
                    index = returnChangeObj.GetOffset(dataLength);
                }
                catch (TargetInvocationException e)
                {
                    if (e?.InnerException is System.ArgumentOutOfRangeException)
                    {
                        Logger.Debug($"{nameof(Execute)} - ArgumentOutOfRangeException: {e.InnerException}");
                        return null;
                    }
                    else
                    {
                        throw;
                    }
                }

                if (index < 0 || index >= dataLength)
                {
                    return null;
                }

                var result = new TagRanges();
                // The length is index + 1 so the indexed position itself is included: index 4
                // keeps positions 0..4.
                result.Subset(methodParamTrace.TopEvent.TagRanges, 0, index + 1);

                return result;
            }

            return null;
        }

        private static int GetDataLength(object param)
        {
            if (param is string str)
            {
                return str.Length;
            }
            else if (param is char[] charArray)
            {
                return charArray.Length;
            }
            else if (param is byte[] byteArray)
            {
                // Byte arrays are measured by the character count of their UTF-8 decoding, not
                // their byte count. Any other type gives 0, which Execute treats as no result.
                return Encoding.UTF8.GetString(byteArray).Length;
            }

            return 0;
        }
    }
}
