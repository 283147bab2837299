/*
 * Checks DataContractSerializer calls for tracked data. CanValidate accepts the serializer type
 * and its subclasses. IsSafe looks the serializer object up in the current thread's assess trace
 * map and attaches any trace found as the this-object trace. It then returns true only when this
 * object is not tracked.
 */
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using System;
using System.Runtime.Serialization;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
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
            return typeof(DataContractSerializer).IsAssignableFrom(thisObjectType);
        }

        public bool IsSafe(object thisObject, ref DataflowContext context, ref TrackingContext tracking)
        {
            IAssessContext assessContext = _threadDataContainer.ThreadData.AssessContext;

            var traceMap = assessContext?.TraceMap;
            // With no assess context or no trace map, nothing is added, and the result depends
            // only on traces already held in tracking.
            if (traceMap != null)
            {
                if (traceMap.TryGetValue(thisObject, out AssessTrace trace))
                {
                    tracking.AddTraceForThis(trace);
                }
            }

            return !tracking.IsThisTracked();
        }
    }
}
