using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Simple validator to be used with types that we don't know how to get from the context.
    /// </summary>
    public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator
    {
        /// <inheritdoc />
        public bool IsSafe(object thisObject, ref DataflowContext context, ref TrackingContext tracking)
        {
            // The dataflow and tracking contexts are ignored, so subclasses judge safety from the
            // object alone.
            return IsSafe(thisObject);
        }

        /// <summary>
        /// Lets callers pick this validator by the runtime type before calling IsSafe.
        /// </summary>
        public abstract bool CanValidate(Type thisObjectType);

        public abstract bool IsSafe(object thisObject);
    }
}
