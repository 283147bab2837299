/*
 * Cancels a trigger when any frame of the context's stack trace is the static constructor of
 * System.Numerics.Hashing.HashHelpers.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions;

namespace JalveMex.Product.Assess.Dataflow.Trigger
{
    public class IgnoreSafeWeakRandomnessFindings_NetCore : IBeforeTriggerEvaluation
    {
        private readonly IStackTraceCache _stackTraceCache;

        public IgnoreSafeWeakRandomnessFindings_NetCore(IStackTraceCache stackTraceCache)
        {
            _stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelTrigger(ref DataflowContext context)
        {
            var stackTrace = context.GetStackTrace(_stackTraceCache);
            // Frames are compared as whole strings, so a frame with any other formatting does not
            // match. An empty trace returns false.
            for (int i = 0; i < stackTrace.Count; i++)
            {
                if (stackTrace[i] == "System.Numerics.Hashing.HashHelpers..cctor()")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
