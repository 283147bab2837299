using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions;

namespace JalveMex.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Cancels the weak randomness trigger if it detects
    /// the HashHelpers static constructor in the stack trace.
    /// </summary>
    public class
        IgnoreSafeWeakRandomnessFindings_NetCore : IBeforeTriggerEvaluation
    {
        /// <summary>
        /// The <see cref="IStackTraceCache"/> used to cache the stack traces generated.
        /// </summary>
        private readonly IStackTraceCache _stackTraceCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="IgnoreSafeWeakRandomnessFindings_NetCore"/> class.
        /// </summary>
        /// <param name="stackTraceCache">The <see cref="IStackTraceCache"/> used to generate formatted stacktrace.</param>
        public IgnoreSafeWeakRandomnessFindings_NetCore(IStackTraceCache stackTraceCache)
        {
            _stackTraceCache = stackTraceCache;
        }

        /// <inheritdoc />
        public bool ShouldCancelTrigger(ref DataFlowContext context)
        {
            // The list is rebuilt on every call, and only its first entry is compared.
            var safeStackTraces = new List<string>
            {
                // This frame is internal to the Core framework; the rule should not trigger when it is present.
                "System.Numerics.Hashing.HashHelpers..cctor()",
            };

            var matched = false;
            var stackTrace = context.GetStackTrace(_stackTraceCache);

            // A frame must match exactly, so any difference in formatting from the stack trace
            // cache means no cancellation.
            for (var i = 0; i < stackTrace.Count; i++)
            {
                // if frame doesn't have safeStackTrace in it continue through execution
                if (stackTrace[i] != safeStackTraces[0])
                {
                    continue;
                }

                // A match at any position cancels the trigger; the top-frame case and the deeper
                // case both end up returning true.
                if (i == 0)
                {
                    matched = true;
                    break;
                }
                
                return true;
            }

            // Returns false on an empty stack trace or when no frame matches.
            return matched;
        }
    }
}
