/*
 * Detects command injection by tracing request input into executed commands. EvaluateInput scores
 * incoming values through the signature evaluator. When a command later runs, OnCommandExecuted
 * rebuilds the command line and checks whether any input stored in the request's protect context
 * for this rule appears inside it. A match is recorded as a sample and, in blocking mode, raises
 * an exception that stops the command. Mode starts OFF and only Configure changes it, so both
 * entry points do nothing until then.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using DalteNo.Logs;
using NLog;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Exceptions;
using LanlaTra.Exclusions;
using DalteNo.Utilities;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CmdInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        private const string RuleId = "cmd-injection";
        private readonly SignatureEvaluator _evaluator;
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public string Id => $"{RuleId}";

        public ProtectionMode Mode {get; private set;}

        /// <summary>
        /// Evaluate compares the evaluator's total score against these two thresholds, and the
        /// higher one also requires a high-confidence signature match.
        /// </summary>
        public int DefiniteAttackThreshold => 3;

        public int WorthWatchingThreshold => 2;

        public CmdInjectionInputTracingProtectRule(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Built once per rule instance; ConfigureSearchers later forwards searcher settings to
            // it.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            Mode = ProtectionMode.OFF;
        }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.cmd-injection.mode", Id, null, appSettings);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings) { _evaluator.Configure(searcherSettings); }

        /// <summary>
        /// Every listed input type, including Unknown, is inspected; any other type is skipped.
        /// </summary>
        public bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.Unknown:
                case UserInputType.COOKIE:
                case UserInputType.HEADER:
                case UserInputType.PARAMETER:
                case UserInputType.PATH_PARAMETER:
                case UserInputType.FILE_NAME:
                case UserInputType.JSON:
                case UserInputType.XML:
                case UserInputType.URL_PATH:
                case UserInputType.BODY:
                    return true;
                default:
                    return false;
            }
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF) { return null; }

            // Values shorter than three characters are not scored; for example, "ls" returns null
            // without reaching the evaluator.
            if (value.Length < 3) { return null; }
            return Evaluate(value);
        }

        private InputEvaluation Evaluate(string value)
        {
            var evaluationResult = _evaluator.Evaluate(value);
            if (evaluationResult == null) { return null; }

            // needs multi tiered evaluation, but preserving existing behavior to start with
            InputEvaluation inputEvaluation = null;
            // For example, a total score of 3 with a high-confidence match gives
            // MATCHED_ATTACK_SIGNATURE. A score of 3 without one falls through to WORTH_WATCHING,
            // and a score of 1 leaves the result null.
            if (evaluationResult.TotalScore >= this.DefiniteAttackThreshold && evaluationResult.MatchedHighConfidenceSignature)
            {
                inputEvaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                ProtectHelper.AddFiltersFromResult(inputEvaluation, evaluationResult);
            }
            else if (evaluationResult.TotalScore >= this.WorthWatchingThreshold)
            {
                inputEvaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                ProtectHelper.AddFiltersFromResult(inputEvaluation, evaluationResult);
            }

            return inputEvaluation;
        }

        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF) { return; }

            // if there isn't a command, then there clearly isn't an injection
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments)) { return; }
            // The stack is compared against code exclusions only when any exist, so the usual case
            // skips that comparison.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack)) { return; }

            Logging.LogVerbose(() => $"{nameof(CmdInjectionInputTracingProtectRule)}: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            var context = _requestContext.Current;
            if (context == null)
            {
                Logging.LogWarning(() => $"{nameof(CmdInjectionInputTracingProtectRule)}: No request context found during command evaluation");
                return;
            }

            var raspContext = context.ProtectContext;
            if (raspContext == null)
            {
                Logging.LogWarning(() => $"{nameof(CmdInjectionInputTracingProtectRule)}: No RASP context found during command evaluation");
                return;
            }

            // Only inputs stored in the protect context under this rule's id are compared; with
            // none, nothing is reported.
            var inputs = raspContext.GetInputs(Id);
            if (inputs.Count == 0) { return; }

            var command = fileName;
            if (!string.IsNullOrEmpty(arguments))
            {
                // A single space joins the parts unless the arguments already begin with one. For
                // example, "sh" with "-c ls" gives "sh -c ls", and "sh" with " -c ls" gives the
                // same string.
                var argumentsPadding = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";

                command = $"{command}{argumentsPadding}{arguments}";
            }

            if (string.IsNullOrEmpty(command)) { return; }

            // Each input is tested case-insensitively as a substring of the full command, and
            // every matching input is reported in turn. In blocking mode the first report throws
            // and ends the loop.
            for (int i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];

                // And we have our first attack case: "insert command here"
                if (command.IndexOf(input.Value, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                
                ReportInjection(context, input, command, stack);
            }
        }

        private void ReportInjection(RequestContext context, UserInputDTM input, string fullCommand, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The result is blocked or effective depending on mode, and the sample is recorded
            // before the throw, so a blocked attack is still reported.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            var sample = BuildReport(fullCommand, input, shouldBlock, stack);
            var result = shouldBlock ? RuleAttackResult.ATTACK_BLOCKED : RuleAttackResult.ATTACK_EFFECTIVE;
            _sampleRecorder.RecordSample(context, RuleId, sample, result, true);

            if (shouldBlock)
            {
                throw new AttackBlockedException("Command injection detected");
            }
        }

        private ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, bool shouldBlock, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            var json = CreateDetailsJson(fullCommand, input);
            return new ProtectRuleSampleDTM {
                Details = json,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
        }

        /// <summary>
        /// Serializes the details to a JSON string and wraps it as raw JSON, so it is embedded in
        /// the sample as is rather than as an escaped string.
        /// </summary>
        private JRaw CreateDetailsJson(string fullCommand, UserInputDTM input)
        {
            var details = new CmdInjectionDetailsDTM();
            PopulateInjectionDetails(details, fullCommand, input);
            return new JRaw(JsonUtil.SerializeObject(details));
        }

        private void PopulateInjectionDetails(CmdInjectionDetailsDTM details, string fullCommand, UserInputDTM input)
        {
            // Locates the input with an ordinal, case-sensitive search, and EndIndex is exclusive.
            // For command "sh -c ls;id" and input "ls;id", StartIndex is 6 and EndIndex 11.
            var start = fullCommand.IndexOf(input.Value, StringComparison.Ordinal);
            var end = start + input.Value.Length;

            details.Command = fullCommand;
            details.StartIndex = start;
            details.EndIndex = end;
            details.Input = input;
        }
    }
}
