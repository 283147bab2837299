namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using System;

    /// <summary>
    /// A simple structure to enable populating a dictionary for ruleIds and types of Events.
    /// </summary>
    public readonly struct ProtectCallbackData
    {
        public ProtectCallbackData(string ruleId, Type handlerType)
        {
            RuleId = ruleId;
            HandlerType = handlerType;
        }

        public string RuleId { get; }
        public Type HandlerType { get; }

        /// <summary>
        /// Rule and handler type are hashed together, so each pair gets its own dictionary entry.
        /// </summary>
        public override int GetHashCode()
        {
            return (RuleId, HandlerType).GetHashCode();
        }
    }
}
