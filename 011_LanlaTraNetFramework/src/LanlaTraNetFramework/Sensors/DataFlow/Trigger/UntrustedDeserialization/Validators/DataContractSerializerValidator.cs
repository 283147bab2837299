using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Sensors.Model;
using System;
using System.Runtime.Serialization;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Validation strategy for <see cref="DataContractSerializer"/>.
    /// </summary>
    public class DataContractSerializerValidator : IUntrustedDeserializationValidator
    {
        private readonly IAssessContext _assessContext;

        /// <summary>
        /// Creates an instance of <see cref="DataContractSerializerValidator"/>.
        /// </summary>
        /// <param name="assessContext">The assess context.</param>
        public DataContractSerializerValidator(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        /// <summary>
        /// Returns true if the validator can validate the given type, false otherwise.
        /// </summary>
        /// <param name="thisObjectType">The type to check.</param>
        /// <returns>True if this class can validate <see cref="DataContractSerializer"/>. will be true for derived types as well.</returns>
        public bool CanValidate(Type thisObjectType) => typeof(DataContractSerializer).IsAssignableFrom(thisObjectType);

        /// <summary>
        /// Returns true if the deserization of data using the given <see cref="DataContractSerializer"/> is safe, false otherwise.
        /// 
        /// Currently, data is considered safe if it does not hold a reference to a user-controlled source.
        /// </summary>
        /// <param name="thisObject">The <see cref="DataContractSerializer"/>.</param>
        /// <param name="tracking">Whether or not <code>param</code> and/or <code>this</code> is/are tracked.</param>
        /// <returns>True if the deserialization of data is safe, false otherwise.</returns>
        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // A trace recorded for the serializer itself marks this as tracked, so a serializer
            // built from user-controlled data is unsafe.
            if (_assessContext.TraceMap.TryGetValue(thisObject, out var trace))
            {
                tracking.AddTraceForThis(trace);
            }

            // Safety depends only on whether this is tracked after the lookup; the argument
            // tracking is never consulted here.
            return !tracking.IsThisTracked();
        }
    }
}
