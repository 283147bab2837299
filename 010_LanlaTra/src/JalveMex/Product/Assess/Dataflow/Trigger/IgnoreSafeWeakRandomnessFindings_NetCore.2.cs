namespace JalveMex.Product.Assess.DataFlow.Trigger
{
    using System.Collections.Generic;
    using Sensors.Instrumentation;
    using Sensors.Model.Trace;
    using Sensors.Product.Assess.DataFlow.Trigger.Preconditions;

    /// <summary>
    /// Cancels the trigger when the static constructor of System.Numerics.Hashing.HashHelpers is on the stack,
    /// so that .Net Core 3.x applications get no weak randomness findings from it.
    /// </summary>
    public class IgnoreSafeWeakRandomnessFindings_NetCore : IBeforeTriggerEvaluation
    {
        private readonly IStackTraceCache _stackTraceCache;

        public IgnoreSafeWeakRandomnessFindings_NetCore(IStackTraceCache stackTraceCache)
        {
            _stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Compares each frame exactly, so the signature must match the frame text character for
        /// character, including the "..cctor()" form. An empty stack trace never cancels.
        /// </summary>
        public bool ShouldCancelTrigger(ref DataFlowContext context)
        {
            IReadOnlyList<string> stackTrace = context.GetStackTrace(_stackTraceCache);
            // The first matching frame ends the scan; its position in the stack does not matter.
            for (int i = 0; i < stackTrace.Count; i++)
            {
                string frame = stackTrace[i];
                const string signature = "System.Numerics.Hashing.HashHelpers..cctor()";
                if (frame == signature)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
