using System.Collections.Generic;
using System.Linq;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Lookups
{
    /// <summary>
    /// Supplies prior traces for the DataContractSerializer initializer, covering both the first
    /// argument and each entry of the serializer's KnownTypes.
    /// </summary>
    public class DataContractSerializerTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Must match the propagator rule signature exactly, since both the lookup factory and the
        /// creator factory compare against it with ordinary string equality.
        /// </summary>
        public const string Signature = "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)";

        private readonly IThreadDataContainer _threadDataContainer;

        public DataContractSerializerTraceLookup(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public TrackingContext GetPreviousTraces(ref DataflowContext context, DataPointer[] sources)
        {
            System.Type knownType;

            TrackingContext trackingContext = null;
            // With no assess context there is no trace map, so every lookup below is skipped and
            // null is returned.
            ITraceMap traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;

            //first argument should be type information. this is the entity being serialized
            if (traceMap != null && traceMap.TryGetValue(context.ParamArray[0], out AssessTrace objectTrace))
            {
                trackingContext = new TrackingContext();
                trackingContext.AddTraceForParameter(objectTrace, 0);
            }

            if (context.ThisObject is System.Runtime.Serialization.DataContractSerializer dataContractSerializer)
            {
                for (int index = 0; index < dataContractSerializer.KnownTypes.Count; index++)
                {
                    knownType = dataContractSerializer.KnownTypes[index];//need this in its own variable in order to perform a lookup against the context map

                    if (traceMap != null && traceMap.TryGetValue(knownType, out AssessTrace knownTypeTrace))
                    {
                        // Created only on first hit, so the result stays null when neither the
                        // argument nor any known type is traced.
                        trackingContext ??= new TrackingContext();
                        
                        //we use 1 as the index because we need it to be stored from the context - this index does not matter to process lookup or store it anyway
                        trackingContext.AddTraceForCollectionParameter(1, knownTypeTrace, index);
                    }
                }
            }

            // Null means nothing traced was found for this call.
            return trackingContext;
        }
    }
}
