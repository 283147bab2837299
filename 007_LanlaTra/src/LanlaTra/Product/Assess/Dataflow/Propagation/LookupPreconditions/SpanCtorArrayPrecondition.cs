/*
 * Decides before trace lookup whether a span-constructor propagation should be cancelled, and as a
 * side effect records which part of a char or byte array backs the span. Propagation is cancelled
 * only when there is nothing to track. In every other case it goes ahead, and the array range is
 * stored in the thread's trace map under the first item of the tuple held in ThisObject.
 */
using System;
using LanlaTra.API.Agent;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class SpanCtorArrayPrecondition: IBeforeTraceLookupCondition
    {
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Constructor
        /// </summary>
        public SpanCtorArrayPrecondition(IThreadDataContainer threadDataContainer)
            => _threadDataContainer = threadDataContainer;

        /// <summary>
        /// Check to see if the propagation should be canceled
        /// </summary>
        /// <param name="context">The Data flow context</param>
        /// <param name="target">The target of the propagation</param> 
        /// <returns>False if the propagation should not made, true otherwise</returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            int arrayLength = 0;
            char[] charArrayParam = null;
            object startIndexObj = null;

            // With no arguments there is no source array, so the propagation is cancelled.
            if (context.ParamArray.Length == 0)
            {
                return true;
            }

            Array trackable = null;
            charArrayParam = context.ParamArray[0] as char[];
            if (charArrayParam is not null)
            {
                arrayLength = charArrayParam.Length;
                trackable = charArrayParam;
            }
            else
            {
                if (context.ParamArray[0] is byte[] byteArrayParam)
                {
                    arrayLength = byteArrayParam.Length;
                    trackable = byteArrayParam;
                }
            }

            // Cancel if the first argument is neither a char[] nor a byte[], or if the array is
            // empty.
            if (trackable is null || arrayLength == 0)
            {
                // nothing to track
                return true;
            }

            // Without the tuple there is no key for the trace map, so nothing is recorded but
            // propagation still continues.
            if (context.ThisObject is not Tuple<long, int, int> tuple)
            {
                return false;
            }

            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            if (traceMap is null)
            {
                return false;
            }

            int startIndex;
            // Three arguments mean array, start and length. For example, {buf, 2, 5} records five
            // elements of buf starting at index 2.
            if (context.ParamArray.Length == 3)
            {
                // ParamArray[1] = start index
                startIndexObj = context.ParamArray[1];
                // A start or length that is not an int skips recording without cancelling.
                if (startIndexObj is not int)
                {
                    return false;
                }

                startIndex = (int)startIndexObj;

                // ParamArray[2] = length
                startIndexObj = context.ParamArray[2];
                if (startIndexObj is not int)
                {
                    return false;
                }

                var length = (int)startIndexObj;

                traceMap.AddSpanTrackedBacking(tuple.Item1, trackable, startIndex, length);
            }
            else
            {
                // Otherwise the whole array is recorded; a 10-element array becomes start 0,
                // length 10.
                traceMap.AddSpanTrackedBacking(tuple.Item1, trackable, 0, arrayLength);
            }

            return false;
        }
    }
}
