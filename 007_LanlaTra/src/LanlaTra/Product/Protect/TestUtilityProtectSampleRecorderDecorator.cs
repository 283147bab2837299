/*
 * Decorates another sample recorder so each recorded protect sample can also be reported to test
 * callbacks as a map of strings. Whether reporting is on is read once from configuration in the
 * constructor. RecordSample builds the metadata and invokes the container's callbacks only when
 * that flag was set. It then always forwards the call to the inner recorder, so normal recording
 * happens either way.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect
{
    public class TestUtilityProtectSampleRecorderDecorator : IProtectSampleRecorder
    {
        private readonly IProtectSampleRecorder _innerRecorder;
        private readonly TestUtilityCallbackContainer _container;

        private readonly bool _enabled;

        public TestUtilityProtectSampleRecorderDecorator(IProtectSampleRecorder innerRecorder, TestUtilityCallbackContainer container, IConfiguration configuration)
        {
            _innerRecorder = innerRecorder;
            _container = container;

            _enabled = configuration.GetBoolValue("agent.dotnet.secret.testing_finding_results");
        }

        public void RecordSample(ProtectInfo protectInfo, string ruleId, ProtectRuleSampleDTM sample,
            RuleAttackResult attackResult, bool logToCef = true)
        {
            if (_enabled)
            {
                var metadata = CreateMetadata(ruleId, sample, attackResult);

                _container.InvokeCallbacks(metadata);
            }

            // Forwarding runs after the callbacks and regardless of _enabled, passing logToCef
            // through unchanged.
            _innerRecorder.RecordSample(protectInfo, ruleId, sample, attackResult, logToCef);
        }

        private static Dictionary<string, string> CreateMetadata(string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult)
        {
            // Only the first stack frame goes into the signature, and a null or empty stack yields
            // null here.
            var firstStackTraceMethod = sample.Stack != null && sample.Stack.Count > 0 ? sample.Stack?[0] : null;

            // For ruleId "r1", a Blocked result and an empty stack, the signature is "r1 - blocked
            // - <null>".
            var metadata = new Dictionary<string, string>
            {
                {"protect-result", attackResult.ToString().ToLowerInvariant()},
                {"protect-rule-id", ruleId},
                {"protect-rule-id-result-sig", $"{ruleId} - {attackResult.ToString().ToLowerInvariant()} - {firstStackTraceMethod?.ToString() ?? "<null>"}"},
            };

            // Only blocked results get this fourth entry, and any other result leaves exactly
            // three keys.
            if (attackResult == RuleAttackResult.Blocked)
            {
                metadata.Add("telrario-protected", "blocked");
            }
            return metadata;
        }
    }
}
