/*
 * Decides whether a DataContractSerializer instance is safe to deserialize with, by treating it as
 * unsafe whenever the serializer object itself carries a data-flow trace.
 */
using System;
using System.Runtime.Serialization;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class DataContractSerializerValidator : IUntrustedDeserializationValidator
    {
        private readonly IAssessContext assessContext;

        public DataContractSerializerValidator(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        public bool CanValidate(Type thisObjectType)
        {
            // IsAssignableFrom also accepts subclasses of DataContractSerializer.
            return typeof(DataContractSerializer).IsAssignableFrom(thisObjectType);
        }

        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // A trace found for the serializer in the assess trace map is attached to the tracking
            // context as the trace for "this".
            if (assessContext.TraceMap.TryGetValue(thisObject, out var trace))
            {
                tracking.AddTraceForThis(trace);
            }
            // Safe only when "this" is untracked after the lookup, which also counts tracking the
            // context held before this call.
            return !tracking.IsThisTracked();
        }
    }
}
