/*
 * Judges a deserialization call whose target is a DataContractSerializer or a subclass. If the
 * serializer object has a recorded trace, that trace is attached as the tracked "this" trace, and
 * the call counts as safe only when the target is untracked afterwards.
 */
using System;
using System.Runtime.Serialization;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class DataContractSerializerValidator : IUntrustedDeserializationValidator
    {
        private readonly IAssessContext _assessContext;

        public DataContractSerializerValidator(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        public bool CanValidate(Type thisObjectType)
        {
            // IsAssignableFrom also accepts derived serializer types, and a null type gives false.
            return typeof(DataContractSerializer).IsAssignableFrom(thisObjectType);
        }

        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // The trace map is keyed by the object itself; an object with no entry adds nothing
            // here.
            if (_assessContext.TraceMap.TryGetValue(thisObject, out var thisObjectTrace))
            {
                tracking.AddTraceForThis(thisObjectTrace);
            }

            // Because tracking comes in by reference, the result also reflects any "this" trace
            // already on it, not only the one added above.
            return !tracking.IsThisTracked();
        }
    }
}
