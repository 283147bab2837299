/*
 * Base for validators whose verdict depends only on the object: the context-aware IsSafe ignores
 * both context arguments and forwards to the abstract single-argument IsSafe.
 */
using System;
using LanlaTra.DataFlow;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator
    {
        public abstract bool CanValidate(Type thisObjectType);

        public abstract bool IsSafe(object thisObject);

        /// <inheritdoc />
        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            return IsSafe(thisObject);
        }
    }
}
