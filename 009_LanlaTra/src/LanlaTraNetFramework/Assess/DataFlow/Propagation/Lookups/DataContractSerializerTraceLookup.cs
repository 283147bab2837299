/*
 * Gathers the taint traces that a DataContractSerializer.Initialize call should inherit: one for
 * the root type passed as the first argument, and one for each entry of the serializer's
 * KnownTypes that has a trace. The root trace is stored under parameter index 0. Known-type traces
 * are stored under collection parameter 1, keyed by their position in KnownTypes, which is the
 * same layout DataTelrarioSerializerTagCommand reads back. The result stays null when nothing is
 * found.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Assess.DataFlow.Propagation.Lookups
{
    /// <summary>
    /// Collects traces for the serializer's root type argument and its known types before
    /// Initialize runs, so DataTelrarioSerializerTagCommand can copy their tags.
    /// </summary>
    public class DataContractSerializerTraceLookup : ITraceLookup
    {
        [SuppressMessage( "ReSharper", "UnusedMember.Global", Justification = "")]
        public const string Signature =
            "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)";

        private readonly IAssessContext _assessContext;

        public DataContractSerializerTraceLookup( IAssessContext assessContext )
        {
            _assessContext = assessContext;
        }

        public TrackingContext GetPreviousTraces( ref DataFlowContext context,
                                                  DataPointer[] sources )
        {
            // Stays null unless a trace is found, so a null return means there is nothing to
            // propagate.
            TrackingContext tracking = null;

            // ParamArray[0] is the System.Type argument of Initialize, and it is used directly as
            // the TraceMap key.
            if ( _assessContext.TraceMap.TryGetValue( context.ParamArray[0],
                                                      out AssessTrace trace ) )
            {
                tracking = new TrackingContext();
                tracking.AddTraceForParameter( trace, 0 );
            }

            // Known types are read from the serializer instance rather than from the IEnumerable
            // argument, so index i is a position in KnownTypes.
            if ( context.ThisObject is DataContractSerializer serializer )
            {
                for ( var i = 0; i < serializer.KnownTypes.Count; i++ )
                {
                    var knownType = serializer.KnownTypes[i];
                    if ( !_assessContext.TraceMap.TryGetValue( knownType,
                                                               out trace ) )
                    {
                        continue;
                    }

                    // Created lazily, so a serializer whose known types have no traces still
                    // returns null.
                    tracking ??= new TrackingContext();
                    // Recording the trace under parameter 1 and element i lets the tag command
                    // find it by walking KnownTypes with the same indices.
                    tracking.AddTraceForCollectionParameter( 1, trace, i );
                }
            }

            return tracking;
        }
    }
}
