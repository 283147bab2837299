/*
 * Decides, before trace lookup, whether propagation for a span built over a char or byte array
 * should be cancelled, and otherwise registers that array as a tracked span backing in the assess
 * context's trace map.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    /// <inheritdoc />
    public class SpanCtorArrayPrecondition : IBeforeTraceLookupCondition
    {
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Constructor
        /// </summary>
        public SpanCtorArrayPrecondition(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            Array array = null;
            var length = 0;
            if (context.ParamArray.Length != 0)
            {
                if (context.ParamArray[0] is char[] cArr)
                {
                    length = cArr.Length;
                    array = cArr;
                }
                else if (context.ParamArray[0] is byte[] byteArr)
                {
                    length = byteArr.Length;
                    array = byteArr;
                }
            }

            // Cancels when there are no arguments, when the first is neither char[] nor byte[], or
            // when the array is empty.
            if (array == null || length < 1)
            {
                return true;
            }

            // Registration needs the receiver to be a Tuple<long, int, int>, whose first item is
            // passed along, and a current trace map; otherwise nothing is recorded and propagation
            // still continues.
            if (context.ThisObject is Tuple<long, int, int> tuple
                && _threadDataContainer.ThreadData.AssessContext?.TraceMap is { } traceMap)
            {
                // normal, add to map
                if (context.ParamArray.Length == 3)
                {
                    // should be integers
                    if (context.ParamArray[1] is int offset
                        && context.ParamArray[2] is int count)
                    {
                        traceMap.AddSpanTrackedBacking(tuple.Item1, array, offset, count);
                    }
                }
                else
                {
                    // Without offset and count the whole array is registered: a char[10] gives
                    // offset 0 and count 10.
                    traceMap.AddSpanTrackedBacking(tuple.Item1, array, 0, length);
                }
            }

            return false;
        }
    }
}
