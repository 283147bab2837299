/*
 * Computes the tags a DataContractSerializer inherits during Initialize, using the traces
 * DataContractSerializerTraceLookup stored. A trace on the root type argument is used first.
 * Otherwise the first known type in KnownTypes order that has a trace is used. Only that one
 * trace's top-event tag ranges are copied, and the result is null when no trace is found.
 */
using System.Runtime.Serialization;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTraNetFramework.Assess.DataFlow.TagCommands
{
    public class DataTelrarioSerializerTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForParameter( 0 );
            if ( trace != null )
            {
                var tagRanges = new TagRanges();
                tagRanges.AddTagRanges( trace.TopEvent.TagRanges );
                return tagRanges;
            }

            // Reached only when the root type has no trace; the loop stops at the first known type
            // with a trace, so later ones are not merged.
            if ( context.ThisObject is DataContractSerializer serializer )
            {
                for ( var i = 0; i < serializer.KnownTypes.Count; i++ )
                {
                    trace = tracking.GetTraceForCollectionParameter( 1, i );
                    if ( trace != null )
                    {
                        var tagRanges = new TagRanges();
                        tagRanges.AddTagRanges( trace.TopEvent.TagRanges );
                        return tagRanges;
                    }
                }
            }

            return null;
        }
    }
}
