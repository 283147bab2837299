/*
 * Base for validators whose decision depends only on the checked object: the context-taking IsSafe
 * ignores both contexts and forwards to the abstract single-argument IsSafe.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
{
    public abstract class SimpleUntrustedDeserializationValidator : IUntrustedDeserializationValidator
    {
        public abstract bool CanValidate(System.Type thisObjectType);

        public abstract bool IsSafe(object thisObject);

        public bool IsSafe(object thisObject, ref DataflowContext context, ref TrackingContext tracking)
        {
            return IsSafe(thisObject);
        }
    }
}
