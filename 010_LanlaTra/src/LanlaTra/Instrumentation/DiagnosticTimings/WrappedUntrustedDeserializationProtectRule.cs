using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Times OnDeserializing and OnCommandExecuted under the rule's sink metric Id.
    /// </summary>
    public class WrappedUntrustedDeserializationProtectRule : WrappedSinkProtectRule<IUntrustedDeserializationProtectRule>, IUntrustedDeserializationProtectRule
    {
        public WrappedUntrustedDeserializationProtectRule(IPerformanceTracker performanceTracker, IConfiguration config, IUntrustedDeserializationProtectRule rule)
            : base(performanceTracker, config, rule)
        {
        }

        public void OnDeserializing(string typeName, string deserializerName)
        {
            Track(() => _rule.OnDeserializing(typeName, deserializerName));
        }

        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            Track(() => _rule.OnCommandExecuted(fileName, arguments, stack));
        }
    }
}
