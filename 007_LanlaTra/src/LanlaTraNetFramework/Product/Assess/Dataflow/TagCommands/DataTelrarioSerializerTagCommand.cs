/*
 * Works out the tag ranges for a DataContractSerializer call. It copies the ranges of parameter
 * 0's trace if that trace has any. Otherwise, when the this-object is a DataContractSerializer, it
 * copies the ranges of the first element of parameter 1 whose trace has any.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using System.Runtime.Serialization;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.TagCommands
{
    public class DataTelrarioSerializerTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var argument = tracking.GetTraceForParameter(0);

            if (argument?.TopEvent?.TagRanges != null)
            {
                // A fresh TagRanges is filled from the top event, so the returned object is not
                // the trace's own range set.
                var tagRanges = new TagRanges();
                tagRanges.AddTagRanges(argument.TopEvent.TagRanges);

                return tagRanges;
            }

            if (!(context.ThisObject is DataContractSerializer dataContractSerializable))
            {
                return null;
            }

            // The loop runs once per entry in the serializer's KnownTypes and reads that index
            // from parameter 1. For example, with three known types where only element 2 carries
            // ranges, the copy of element 2's ranges is returned. Later elements are never merged
            // in.
            for (int i = 0; i < dataContractSerializable.KnownTypes.Count; i++)
            {
                argument = tracking.GetTraceForCollectionParameter(1, i);
                if (argument?.TopEvent?.TagRanges != null)
                {
                    var tagRanges = new TagRanges();
                    tagRanges.AddTagRanges(argument.TopEvent.TagRanges);

                    return tagRanges;
                }
            }

            // Null when neither parameter 0 nor any checked element of parameter 1 has tag ranges.
            return null;
        }
    }
}
