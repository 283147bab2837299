using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// Keeps what the protect rules and handlers report (samples and security-log lines), for the
    /// tests to read; it stands where ProtectSampleRecorder and ProtectLogsManager are joined, and
    /// gives every rule the mode the test sets (and a request with no cookies).
    /// </summary>
    internal class ProtectReports : IProtectSampleRecorder, IProtectLogsManager, IProtectDataSanitizer, IProtectRuleModeEvaluator,
        IHttpUtility, LanlaTra.Instrumentation.DiagnosticTimings.IWrappedInputTracingProtectRuleFactory
    {
        public List<(string RuleId, ProtectRuleSampleDTM Sample, RuleAttackResult Result)> Samples { get; } = new();
        public List<string> SecurityLog { get; } = new();
        public ProtectionMode Mode { get; set; }

        public ProtectionMode GetMode(string ruleMode, string ruleId) => Mode;

        public void RecordSample(ProtectInfo protectInfo, string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef = true)
            => Samples.Add((ruleId, sample, attackResult));

        public bool IsTraceEnabled => false;
        public void LogNoAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo) { }
        public void LogConfirmedAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo) { }
        public void LogPotentialAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo) { }
        public void LogAttemptedAttack(string ruleId, UserInputDTM input, ProtectInfo protectInfo) => SecurityLog.Add(ruleId);
        public void LogSuccessfulAttack(string ruleId, UserInputDTM input, RuleAttackResult attackResult, ProtectInfo protectInfo) => SecurityLog.Add(ruleId);
        public void LogSuspiciousAttack(string ruleId, UserInputDTM input, ProtectInfo protectInfo) => SecurityLog.Add(ruleId);
        public void LogIPDenylistMatch(string denylistId, string message, ProtectInfo protectInfo) => SecurityLog.Add(message);
        public void LogBotBlock(string message, ProtectInfo protectInfo) => SecurityLog.Add(message);
        public void LogVirtualPatch(string virtualPatchId, string message, ProtectInfo protectInfo) => SecurityLog.Add(message);

        public UserInputDTM SanitizeAttackVector(UserInputDTM attackVector) => attackVector;
        public object SanitizeDetails(object details) => details;

        public string UrlDecode(string encodedValue) => encodedValue;
        public string UrlEncode(string value) => value;
        public IReadOnlyList<ParsedNameValue> ParseCookieHeader(string cookieHeader) => Array.Empty<ParsedNameValue>();
        public IReadOnlyList<ParsedNameValue> ParseQueryString(string queryString) => Array.Empty<ParsedNameValue>();

        // The agent's timing wrapper (WrappedInputTracingProtectRuleFactory) does not build yet: rules go unwrapped.
        public IInputTracingProtectRule Create(IInputTracingProtectRule inputTracingProtectRule) => inputTracingProtectRule;
    }
}
