using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Utility methods for convenience.
    /// </summary>
    public static class TagCommandUtil
    {
        /// <summary>
        /// Get the source TagRanges from the first tracked source (usually just one)
        /// </summary>
        public static TagRanges GetSourceTagRanges(DataPointer[] sources, TrackingContext tracking)
        {
            // Sources are tried in order and the first tracked one wins; later sources are ignored
            // even if also tracked.
            AssessTrace traceContext;
            for (var i = 0; i < sources.Length; i++)
            {
                var sourcePointer = sources[i];
                var sourceType = sourcePointer.Type;

                switch (sourceType)
                {
                    case DataPointerType.Parameter:
                        // Return the TagRanges of the tracked parameter
                        traceContext = tracking.GetTraceForParameter(sourcePointer.ParameterIndex);
                        if (traceContext != null)
                        {
                            return traceContext.TopEvent.TagRanges;
                        }
                        break;
                    case DataPointerType.ThisObject:
                        // Return the TagRanges of the tracked object
                        traceContext = tracking.GetTraceForThis();
                        if (traceContext != null)
                        {
                            return traceContext.TopEvent.TagRanges;
                        }
                        break;
                }
            }

            // Null when no source is tracked or sources is empty; a null sources array throws.
            return null;
        }
    }
}
