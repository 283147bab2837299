/*
 * Finds earlier traces relevant to a DataContractSerializer initialization call by searching the
 * current thread's assess context trace map. The first argument is looked up as parameter 0. Each
 * of the serializer's known types is looked up as an element of collection parameter 1 at its list
 * index. The result stays null when nothing is found, so null means no previous traces.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Propagation.Lookups
{
    public class DataContractSerializerTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Full signature text that both the lookup factory and the creator factory switch on, so
        /// it must equal the rule's MethodSignature character for character.
        /// </summary>
        public const string Signature = "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)";

        private readonly IThreadDataContainer _threadDataContainer;

        public DataContractSerializerTraceLookup(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            TrackingContext trackingContext = null;

            IAssessContext assessContext = _threadDataContainer.ThreadData.AssessContext;

            // With no assess context on this thread there is no trace map to search, and null is
            // returned.
            if (assessContext == null)
            {
                return trackingContext;
            }

            ITraceMap tracesByKeyHash = assessContext.TraceMap;

            if (tracesByKeyHash is object)
            {
                if (tracesByKeyHash.TryGetValue(context.ParamArray[0], out AssessTrace trace))
                {
                    trackingContext = new TrackingContext();
                    trackingContext.AddTraceForParameter(trace, 0);
                }
            }

            // Known types are read from the serializer instance rather than from the arguments;
            // for example, if KnownTypes[2] has a trace, it is recorded as element 2 of parameter
            // 1.
            if (context.ThisObject is DataContractSerializer dataContractSerializer)
            {
                for (int i = 0; i < dataContractSerializer.KnownTypes.Count; i++)
                {
                    var knownType = dataContractSerializer.KnownTypes[i];
                    // The map is tested for null again because the earlier check skipped only the
                    // first-argument lookup.
                    if (tracesByKeyHash != null && tracesByKeyHash.TryGetValue(knownType, out AssessTrace trace))
                    {
                        // The context is created lazily, so known-type traces are still reported
                        // when the first argument had none.
                        if (trackingContext == null)
                        {
                            trackingContext = new TrackingContext();
                        }
                        trackingContext.AddTraceForCollectionParameter(1, trace, i);
                    }
                }
            }

            return trackingContext;


        }
    }
}
