/*
 * Base class for validators whose decision needs only the target object. The ref-context IsSafe
 * ignores both contexts and forwards to the one-argument IsSafe that subclasses implement.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Provides a basic wrapper to safely check untrusted deserialization calls.
    /// </summary>
    public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator
    {
        public abstract bool CanValidate(Type thisObjectType);


        public bool IsSafe(object thisObject, ref DataFlowContext context, ref TrackingContext tracking)
        {
            return IsSafe(thisObject);
        }

        public abstract bool IsSafe(object thisObject);
    }
}
