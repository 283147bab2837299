/*
 * Finds the tag ranges that a rule's data pointers refer to, for commands such as Keep and Expand.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.TagCommands
{

    public static class TagCommandUtil
    {
        /// <summary>
        /// Walks the sources in order and returns the top event's tag ranges for the first This or
        /// Parameter pointer that has a trace, ignoring later sources once one matches. Pointers of
        /// other types are skipped, and an empty array or an untraced set gives null. The returned
        /// object is the trace's own TagRanges, not a copy.
        /// </summary>
        public static TagRanges GetSourceTagRanges(DataPointer[] sources, TrackingContext tracking)
        {
            for (var i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                switch (source.Type)
                {
                    case DataPointerType.This:
                        var traceSource = tracking.GetTraceForThis();
                        if (traceSource != null)
                        {
                            return traceSource.TopEvent.TagRanges;
                        }
                        break;
                    case DataPointerType.Parameter:
                        traceSource = tracking.GetTraceForParameter(source.ParameterIndex);
                        if (traceSource != null)
                        {
                            return traceSource.TopEvent.TagRanges;
                        }
                        break;
                }
            }

            return null;
        }
    }
}
