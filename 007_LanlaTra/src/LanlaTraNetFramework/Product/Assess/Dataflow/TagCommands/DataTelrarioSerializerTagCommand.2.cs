/*
 * Supplies the tag ranges for a serializer call from the tracked traces. It first uses the top
 * event of the trace on parameter 0. Failing that, when the instance is a DataContractSerializer,
 * it scans parameter 1 as a collection for as many entries as the serializer has known types, and
 * takes the first traced one. It returns null when none of these are tracked.
 */
using System.Runtime.Serialization;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.TagCommands
{
    public class DataTelrarioSerializerTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForParameter(0);

            if (trace?.TopEvent?.TagRanges != null)
            {
                // The ranges are added to a new TagRanges rather than returning the trace's own
                // object.
                var tagRanges = new TagRanges();
                tagRanges.AddTagRanges(trace.TopEvent.TagRanges);
                return tagRanges;
            }

            //// Special case here (no pun intended)
            if (context.ThisObject is DataContractSerializer serializer)
            {
                // The loop is bounded by the KnownTypes count. With three known types it checks
                // collection parameter 1 at indexes 0, 1 and 2, and stops at the first entry whose
                // top event has tag ranges.
                for (int i = 0; i < serializer.KnownTypes.Count; i++)
                {
                    var localTrace = tracking.GetTraceForCollectionParameter(1, i);

                    if (localTrace?.TopEvent?.TagRanges != null)
                    {
                        var localTagRanges = new TagRanges();
                        localTagRanges.AddTagRanges(localTrace.TopEvent.TagRanges);
                        return localTagRanges;
                    }
                }
            }
            
            return null;
        }
    }
}
