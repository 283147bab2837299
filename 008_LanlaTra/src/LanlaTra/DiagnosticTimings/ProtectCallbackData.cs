using System;

namespace LanlaTra.DiagnosticTimings
{
    // This equality type only uses the Rule Id and type of Protect Handler.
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
        /// The hash combines RuleId and HandlerType through a ValueTuple, so a null RuleId is
        /// allowed.
        /// </summary>
        public override int GetHashCode()
        {
            return (RuleId, HandlerType).GetHashCode();
        }
    }
}
