/*
 * Judges a DataContractSerializer by whether the serializer object itself carries taint. It looks
 * the instance up in the assess context's trace map, records any trace it finds as the trace for
 * 'this', and then asks whether 'this' is tracked.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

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
            return typeof(DataContractSerializer).IsAssignableFrom(thisObjectType);
        }

        /// <summary>
        /// Safe means 'this' is untracked after the lookup, so a trace found here makes the call
        /// unsafe. A trace already present on the tracking context also makes it unsafe.
        /// </summary>
        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            if (_assessContext.TraceMap.TryGetValue(thisObject, out var trace))
            {
                tracking.AddTraceForThis(trace);
            }

            return !tracking.IsThisTracked();
        }
    }
}
