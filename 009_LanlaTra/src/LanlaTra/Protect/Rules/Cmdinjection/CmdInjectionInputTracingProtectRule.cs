/*
 * Detects command injection in two steps that share the protect context of the current request.
 * EvaluateInput scores each applicable request value with a signature evaluator and returns an
 * InputEvaluation when the score reaches a threshold. OnCommandExecuted then takes the inputs the
 * protect context holds under this rule's Id and checks whether any of them appears inside the
 * command about to run. A match records a sample, and in blocking mode it throws
 * AttackBlockedException. Mode starts as OFF, and both entry points return early until Configure
 * sets it.
 */
using System;
using System.Collections.Generic;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CmdInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        /// <summary>
        /// The single key for this rule in code exclusions, sample recording and the protect
        /// context's input lookup; Id returns the same string.
        /// </summary>
        private const string RULE_ID = "cmd-injection";
        private readonly SignatureEvaluator _evaluator;
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;

        /// <inheritdoc cref="IProtectRule.Id"/>
        public string Id => RULE_ID;

        /// <inheritdoc cref="IProtectRule.Mode"/>
        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// The minimum score required to generate a MATCHED_ATTACK_SIGNATURE sample
        /// </summary>
        public int DefiniteAttackThreshold => 3;

        /// <summary>
        /// The minimum score required to generate a WORTH_WATCHING sample
        /// </summary>
        public int WorthWatchingThreshold => 2;

        /// <summary>
        /// The mode evaluator
        /// </summary>
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public CmdInjectionInputTracingProtectRule(
            IConfiguration config,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            this._requestContext = requestContext;
            this._sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            this._ruleModeEvaluator = ruleModeEvaluator;
            // The signature evaluator is built once, from the configuration passed to the
            // constructor; ConfigureSearchers later passes searcher settings to it.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            // Starts disabled; only Configure moves the mode away from OFF.
            Mode = ProtectionMode.OFF;
        }

        /// <inheritdoc cref="IConfigurableProtectRule.Configure"/>
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // Reads the mode from the rule's own configuration key; no default mode is passed,
            // only null.
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.cmd-injection.mode", Id, null, appSettings);
        }

        /// <inheritdoc cref="IProtectRule.ConfigureSearchers"/>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings);
        }

        /// <summary>
        /// Only these input kinds are scored by this rule; any other kind, such as UNKNOWN, returns
        /// false.
        /// </summary>
        public bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.BODY:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.HEADER:
                case UserInputType.PARAMETER_NAME:
                case UserInputType.PARAMETER_VALUE:
                case UserInputType.JSON_VALUE:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    return true;
                default:
                    return false;
            }
        }

        /// <inheritdoc cref="IInputTracingProtectRule.EvaluateInput"/>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }

            // Values shorter than three characters are never scored, so "ls" gives no evaluation
            // even with the rule on.
            if (value.Length < 3)
            {
                return null;
            }

            return Evaluate(value);
        }

        /// <summary>
        /// Evaluates the specified value and returns an InputEvaluation for the OnCommandExecuted to match against
        /// </summary>
        private InputEvaluation Evaluate(string value)
        {
            var result = _evaluator.Evaluate(value);
            if (result == null) { return null; }

            InputEvaluation eval = null;
            // Both conditions are needed for a definite attack. A score of 3 without a
            // high-confidence signature falls to WORTH_WATCHING, a score of 2 also gives
            // WORTH_WATCHING, and a score of 1 leaves eval null.
            if (result.TotalScore >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
            {
                eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                ProtectHelper.AddFiltersFromResult(eval, result);
            }
            else if (result.TotalScore >= this.WorthWatchingThreshold)
            {
                eval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                ProtectHelper.AddFiltersFromResult(eval, result);
            }

            return eval;
        }


        /// <summary>
        /// Receives the executable name and argument string of a command, and compares the joined
        /// command with the inputs stored for this rule in the current request.
        /// </summary>
        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                return;
            }

            // HasCodeExclusions is checked first, so the stack is only compared against exclusions
            // when some exist.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RULE_ID, stack))
            {
                return;
            }

            Logging.LogVerbose(() => $"CmdInjectionInputTracingProtectRule: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // Without a current request there are no stored inputs to compare against, so the
            // command is let through unexamined.
            var requestContext = _requestContext.Current;
            if (requestContext == null)
            {
                Logging.LogWarning(() => "CmdInjectionInputTracingProtectRule: No request context found during command evaluation");
                return;
            }

            var protectContext = requestContext.ProtectContext;
            if (protectContext == null)
            {
                Logging.LogWarning(() => "CmdInjectionInputTracingProtectRule: No RASP context found during command evaluation");
                return;
            }

            // An empty list means no input in this request was stored for this rule, so nothing
            // can match.
            var matchingInput = protectContext.GetInputs(Id);
            if (matchingInput.Count == 0)
            {
                return;
            }

            // Joins with one space unless the arguments already start with one: ("cmd", "/c dir")
            // gives "cmd /c dir", and ("cmd", " /c dir") gives the same.
            var fullCommand = fileName;
            if (!string.IsNullOrEmpty(arguments))
            {
                string spacing = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
                fullCommand += spacing + arguments;
            }

            if (string.IsNullOrEmpty(fullCommand))
            {
                return;
            }

            for (int i = 0; i < matchingInput.Count; i++)
            {
                var input = matchingInput[i];
                // A case-insensitive substring test, so the input "RM -rf" matches the command "rm
                // -rf /tmp".
                if (fullCommand.IndexOf(input.Value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Each matching input is handled in turn; in blocking mode the first match
                    // throws, so later inputs are not recorded.
                    OnCommandMatched(requestContext, input, fullCommand, stack);
                }
            }
        }

        private void OnCommandMatched(RequestContext requestContext, UserInputDTM userInput, string fullCommand, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            var blocked = ProtectHelper.IsInBlockingMode(this);

            var sample = CreateSample(fullCommand, userInput, blocked, stack);
            // The sample is recorded before any exception is thrown, so blocked attempts are
            // reported as BLOCKED and allowed ones as EXPLOITED.
            _sampleRecorder.RecordSample(requestContext, RULE_ID, sample, blocked ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED, true);

            if (blocked)
            {
                // The exception propagates out of OnCommandExecuted to its caller.
                throw new AttackBlockedException("Command injection detected");
            }
        }

        /// <summary>
        /// Creates a ProtectRuleSample for attach to the rule
        /// </summary>
        private ProtectRuleSampleDTM CreateSample(string fullCommand, UserInputDTM userInput, bool blocked, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            JRaw details = CreateProtectRuleSampleDetails(fullCommand, userInput);

            return new ProtectRuleSampleDTM
            {
                Details = details,
                Blocked = blocked,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };
        }

        /// <summary>
        /// Creates the protect rule sample
        /// </summary>
        private JRaw CreateProtectRuleSampleDetails(string fullCommand, UserInputDTM userInput)
        {
            var ruleDetails = new CmdInjectionDetailsDTM();
            FillSampleDetails(ruleDetails, fullCommand, userInput);

            var details = JsonUtil.SerializeObject(ruleDetails);
            var jRaw = new JRaw(details);

            return jRaw;
        }

        private void FillSampleDetails(CmdInjectionDetailsDTM trackedStringDetails, string fullCommand, UserInputDTM userInput)
        {
            // StartIndex is where the input begins, found with an ordinal search, and EndIndex is
            // one past its end. For the command "ls -la; rm x" and the input "rm x", StartIndex is
            // 8 and EndIndex is 12.
            var index = fullCommand.IndexOf(userInput.Value, StringComparison.Ordinal);
            var endIndex = index + userInput.Value.Length;

            trackedStringDetails.Command = fullCommand;
            trackedStringDetails.StartIndex = index;
            trackedStringDetails.EndIndex = endIndex;
            trackedStringDetails.Input = userInput;
        }
    }
}
