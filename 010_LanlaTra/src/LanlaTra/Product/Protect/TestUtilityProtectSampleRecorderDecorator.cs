/*
 * Wraps another sample recorder and always forwards to it with the same arguments. When the
 * agent.dotnet.secret.testing_finding_results setting is true, it first passes a small dictionary
 * of strings describing the result to the registered callbacks. The setting is read once in the
 * constructor, so later configuration changes do not turn these callbacks on or off.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using System.Collections.Generic;
using LanlaTra.Utilities;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect
{
    public class TestUtilityProtectSampleRecorderDecorator : IProtectSampleRecorder
    {
        private readonly IProtectSampleRecorder _innerRecorder;
        private readonly TestUtilityCallbackContainer _container;
        private readonly bool _enabled;

        public TestUtilityProtectSampleRecorderDecorator(
            IProtectSampleRecorder innerRecorder,
            TestUtilityCallbackContainer container,
            IConfiguration configuration)
        {
            _innerRecorder = innerRecorder;
            _container = container;
            _enabled = configuration.GetBoolValue("agent.dotnet.secret.testing_finding_results");
        }

        public void RecordSample(
            ProtectInfo protectInfo,
            string ruleId,
            ProtectRuleSampleDTM sample,
            RuleAttackResult attackResult,
            bool logToCef = true)
        {
            // The callbacks see the sample as the caller passed it, before the inner recorder
            // changes it, so Stack may still be null at this point.
            if (_enabled)
            {
                var metadata = CreateMetadata(ruleId, sample, attackResult);
                _container.InvokeCallbacks(metadata);
            }

            _innerRecorder.RecordSample(protectInfo, ruleId, sample, attackResult, logToCef);
        }

        private static Dictionary<string, string> CreateMetadata(string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult)
        {
            var topFrame = sample.Stack != null && sample.Stack.Count > 0 ? sample.Stack[0] : null;
            var metadata = new Dictionary<string, string>();
            metadata.Add("protect-rule-id", ruleId);
            metadata.Add("protect-result", attackResult.ToString().ToLowerInvariant());
            // The signature joins the rule ID, the lowercased outcome and the top stack frame. For
            // example, rule ID "x" with Blocked and no stack gives "x - blocked - <null>".
            metadata.Add("protect-rule-id-result-sig", $"{ruleId} - {attackResult.ToString().ToLowerInvariant()} - {topFrame?.ToString() ?? "<null>"}");

            // Only Blocked adds this entry. BlockedOnEntry does not add it.
            if (attackResult == RuleAttackResult.Blocked)
            {
                metadata.Add("telrario-protected", "blocked");
            }
            return metadata;
        }
    }
}
