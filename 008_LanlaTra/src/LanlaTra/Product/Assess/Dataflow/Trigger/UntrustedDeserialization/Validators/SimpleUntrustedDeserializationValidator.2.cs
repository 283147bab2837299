using System;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// An <see cref="IUntrustedDeserializationValidator"/> that is easier to extend.
    /// </summary>
    public abstract class SimpleUntrustedDeserializationValidator :
        IUntrustedDeserializationValidator
    {
        /// <summary>
        /// Determines whether this validator is capable of validating this kind of object.
        /// </summary>
        /// <param name="thisObjectType">The type of thisObject when validated.</param>
        /// <returns><c>true</c> indicates this validator can validate the object, <c>false</c> otherwise.</returns>
        public abstract bool CanValidate(Type thisObjectType);

        /// <summary>
        /// Determines whether thisObject is potentially dangerous or has unsafe characteristics.
        /// </summary>
        /// <param name="thisObject">The possibly unsafe object to validate.</param>
        /// <returns><c>true</c> indicates the object is safe, <c>false</c> indicates it is not.</returns>
        public abstract bool IsSafe(object thisObject);

        /// <summary>
        /// Determines whether thisObject is potentially dangerous or has unsafe characteristics.
        /// </summary>
        /// <param name="thisObject">The possibly unsafe object to validate.</param>
        /// <param name="context">Passing that contains the RequestContext and the Sensor that triggered validation.</param>
        /// <param name="tracking">Passing that contains the TrackingContext.</param>
        /// <returns><c>true</c> indicates the object is safe, <c>false</c> indicates it is not.</returns>
        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            // Subclasses judge the object by itself. The context and tracking are never read or
            // changed here, so the caller's values come back exactly as they were passed in.
            return IsSafe(thisObject);
        }
    }
}
