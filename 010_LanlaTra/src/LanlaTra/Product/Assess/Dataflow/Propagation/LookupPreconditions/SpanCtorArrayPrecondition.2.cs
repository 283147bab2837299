/*
 * Decides before a trace lookup whether a span constructor call should stop propagation, and
 * records which array region backs the new span.
 */
using System;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class SpanCtorArrayPrecondition : IBeforeTraceLookupCondition
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public SpanCtorArrayPrecondition(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            if (context.ParamArray.Length == 0)
            {
                return true;
            }

            Array backingArray = null;
            int length = 0;
            if (context.ParamArray[0] is char[] charArray)
            {
                length = charArray.Length;
                backingArray = charArray;
            }
            else if (context.ParamArray[0] is byte[] byteArray)
            {
                length = byteArray.Length;
                backingArray = byteArray;
            }

            // Propagation is cancelled when there is no first argument, when it is neither a char
            // array nor a byte array, or when it is empty.
            if (backingArray == null || length == 0)
            {
                return true;
            }

            // Recording needs both a tuple instance, whose first item keys the entry, and a trace
            // map on the thread's assess context; without either, propagation still proceeds.
            if (context.ThisObject is Tuple<long, int, int> tuple &&
                _threadDataContainer.ThreadData.AssessContext?.TraceMap is { } propTrackingList)
            {
                if (context.ParamArray.Length == 3)
                {
                    if (context.ParamArray[1] is int startInt && context.ParamArray[2] is int lengthInt)
                    {
                        propTrackingList.AddSpanTrackedBacking(tuple.Item1, backingArray, startInt, lengthInt);
                    }
                }
                else
                {
                    // With any argument count other than three, the whole array is recorded; for
                    // example, a 10-byte array gives start 0 and length 10.
                    propTrackingList.AddSpanTrackedBacking(tuple.Item1, backingArray, 0, length);
                }
            }

            return false;
        }
    }
}
