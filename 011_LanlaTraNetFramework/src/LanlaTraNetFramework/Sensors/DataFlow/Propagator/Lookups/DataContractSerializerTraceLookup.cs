/*
 * Finds earlier taint traces for a DataContractSerializer.Initialize call by looking up the root
 * type argument and each known type in the assess trace map. A trace on the root type is attached
 * to parameter 0. Known-type traces are attached to collection parameter 1 at their index in
 * KnownTypes. Returns true when tracking holds any previous traces afterward.
 */
#region
using System.Runtime.Serialization;

using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

#endregion

namespace LanlaTraNetFramework.Sensors.DataFlow.Propagator.Lookups
{
    public class DataContractSerializerTraceLookup : ITraceLookup
    {
        public const string Signature = "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)";

        public bool GetPreviousTraces(
            DataPointer[] sources,
            ref DataFlowContext context,
            TrackingContext tracking,
            IAssessContext assessContext)
        {
            // ParamArray[0] is indexed without a length check. The Type object itself is the
            // lookup key.
            if (assessContext.TraceMap.TryGetValue(context.ParamArray[0], out AssessTrace typeTrace))
            {
                tracking.AddTraceForParameter(typeTrace, 0);
            }

            if (context.ThisObject is DataContractSerializer serializer)
            {
                // Known types are read from the serializer instance, so i is the position in that
                // collection. For example, a trace on the third known type is added with index 2.
                for (int i = 0; i < serializer.KnownTypes.Count; ++i)
                {
                    var type = serializer.KnownTypes[i];
                    if (assessContext.TraceMap.TryGetValue(type, out AssessTrace trace))
                    {
                        tracking.AddTraceForCollectionParameter(1, trace, i);
                    }
                }
            }

            // If tracking already held traces before this call, the result is true even when
            // nothing matched here.
            return tracking.PreviousTraces != null;
        }
    }
}
