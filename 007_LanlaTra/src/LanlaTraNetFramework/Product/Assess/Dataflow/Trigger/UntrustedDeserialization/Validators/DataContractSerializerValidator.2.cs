/*
 * Decides whether a DataContractSerializer instance is safe to deserialize with by checking
 * whether the serializer object itself carries a tracked trace.
 */
using System;
using System.Runtime.Serialization;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class DataContractSerializerValidator : IUntrustedDeserializationValidator
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public DataContractSerializerValidator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public bool CanValidate(Type thisObjectType)
        {
            // Derived serializer types also match, since IsAssignableFrom accepts subclasses.
            return typeof(DataContractSerializer).IsAssignableFrom(thisObjectType);
        }

        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // With no assess context on this thread, no trace is added and the result rests only
            // on what tracking already holds.
            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            if (traceMap != null && traceMap.TryGetValue(thisObject, out AssessTrace thisTrace))
            {
                tracking.AddTraceForThis(thisTrace);
            }

            // Safe means the this object is untracked after the lookup.
            return !tracking.IsThisTracked();
        }
    }
}
