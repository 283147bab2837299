using System;
using LanlaTra.DataFlow;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Interface for deserialization validation.
    /// </summary>
    public interface IUntrustedDeserializationValidator
    {
        /// <summary>
        /// Is this validator a validator for the specified object type.
        /// </summary>
        /// <param name="thisObjectType">The type of the object being deserialized.</param>
        /// <returns>True if this validator can validate the specified object type, false otherwise.</returns>
        bool CanValidate(Type thisObjectType);

        /// <summary>
        /// Determines if the object being deserialized is considered safe.
        /// </summary>
        /// <param name="thisObject">The object being deserialized.</param>
        /// <param name="context">The DataFlowContext</param>
        /// <param name="tracking">The TrackingContext.</param>
        /// <returns>True if the deserialization is safe, false otherwise.</returns>
        bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking);
    }
}
