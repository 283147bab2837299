using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// The base class of a Simple Deserialization Validator. 
    /// </summary>
    public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator
    {
        /// <inheritdoc />
        public abstract bool CanValidate(Type thisObjectType);

        /// <inheritdoc />
        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // Simple validators judge the object alone, so the data-flow and tracking contexts are
            // neither read nor changed here; subclasses implement only CanValidate and the
            // single-argument IsSafe.
            return IsSafe(thisObject);
        }

        /// <summary>
        /// Returns a boolean value for if a input thisObject is safe and does not require to be assessed.
        /// Only applies for simple cases.
        /// </summary>
        /// <param name="thisObject">thisObject to test</param>
        /// <returns>True if no need to assess further, otherwise False</returns>
        public abstract bool IsSafe(object thisObject);
    }
}
