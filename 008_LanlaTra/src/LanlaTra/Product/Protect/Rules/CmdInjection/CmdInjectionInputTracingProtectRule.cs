/*
 * Detects command injection at the point a process is launched. The file name and arguments are
 * joined into one command line. Each input that the request's protect context holds for this rule
 * is then searched for in that line. A shell-specific tokenizer checks whether a token boundary
 * falls inside the matched input. Configure must run first, because the rule starts OFF and every
 * entry point returns early while OFF. Separately, probe analysis scores an input against attack
 * signatures and records definite matches as ineffective samples, while a detected injection is
 * recorded and, in blocking mode, stops execution with an AttackBlockedException.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Serialization;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared.Exclusions;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    /// <summary>
    /// Protect rule for cmd injection.
    /// </summary>
    public class CmdInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IProbeAnalysisProtectRule
    {
        /// <summary>
        /// Serves as Id and is the key passed to code exclusions, the protect context input lookup
        /// and the sample recorder.
        /// </summary>
        private const string RuleId = "cmd-injection";

        private readonly SignatureEvaluator _evaluator;
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IRequestDataConverter _requestDataConverter;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        /// <summary>
        /// Chosen once in the constructor from the host OS, then called with each command line to
        /// get a tokenizer for that text.
        /// </summary>
        private readonly System.Func<string, ICommandTokenizer> _commandTokenizerCreator;

        /// <inheritdoc />
        public ProtectionMode Mode { get; private set; }

        /// <inheritdoc />
        public string Id => RuleId;

        /// <inheritdoc />
        public int DefiniteAttackThreshold => 3;

        /// <inheritdoc />
        public int WorthWatchingThreshold => 2;

        /// <summary>
        /// One shared instance, built in the constructor, is returned for every worth-watching
        /// input, so it carries the same single filter match each time.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation;
        private const string WorthWatchingV2Id = "CMDI-WORTH-WATCHING-V2";

        public CmdInjectionInputTracingProtectRule(
            IConfiguration config,
            IRuntimeUtil runtimeUtil,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory,
            IRequestDataConverter requestDataConverter,
            IProtectDataSanitizer _protectDataSanitizer)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _ruleModeEvaluator = ruleModeEvaluator;
            _requestDataConverter = requestDataConverter;
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            this._protectDataSanitizer = _protectDataSanitizer;
            // Windows hosts get Windows shell tokenizing rules and all others get bash rules, so
            // boundaries match what the launching shell would see.
            _commandTokenizerCreator = runtimeUtil.OsWindows
                ? (System.Func<string, ICommandTokenizer>)(s => new WindowsShellCommandTokenizer(s))
                : s => new BashCommandTokenizer(s);
            // Stays OFF, and every entry point does nothing, until Configure reads the mode.
            Mode = ProtectionMode.OFF;

            this._worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            this._worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id);
        }

        /// <inheritdoc />
        public void Configure()
        {
            // The mode comes from this configuration key, resolved together with the rule id.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection.mode", Id);
        }

        /// <inheritdoc />
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

        /// <inheritdoc />
        public bool AppliesToInputType(UserInputType inputType)
        {
            // Only the input types listed below are traced by this rule, and any other type
            // returns false.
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
                case UserInputType.MULTIPART_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    return true;

                default:
                    return false;
            }
        }

        /// <inheritdoc />
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }

            // Only a worth-watching result yields the shared evaluation, and any other checker
            // result returns null, the same as mode OFF.
            if (CmdiWorthWatchingChecker.Evaluate(value, traits) == EvaluationResult.WORTH_WATCHING)
            {
                return _worthWatchingV2Evaluation;
            }

            return null;
        }

        /// <inheritdoc />
        public void OnCommandExecuted(
            string fileName, string arguments,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            // With no file name and no arguments there is no command text to search.
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                return;
            }

            // The cheap HasCodeExclusions check runs first, so the stack is matched against
            // exclusions only when some exist.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect)
                && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack, out _))
            {
                return;
            }

            Logger.Trace(() => $"{Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            RequestData requestData = _requestContext.Current;
            if (requestData == null)
            {
                Logger.Warn("No request context found during command evaluation");
                return;
            }

            ProtectContext protectContext = requestData.ProtectContext;
            if (protectContext == null)
            {
                Logger.Warn("No RASP context found during command evaluation");
                return;
            }

            // If no inputs were kept for this rule, no traced request data can appear in the
            // command.
            var inputs = protectContext.GetInputs(Id);
            if (inputs.Count == 0)
            {
                return;
            }

            string fullCommand = fileName;

            // Figure out what arguments look like
            if (!string.IsNullOrEmpty(arguments))
            {
                // A space is added only when the arguments lack a leading one, so "cmd.exe" and
                // "/c dir" become "cmd.exe /c dir", while " /c dir" is joined without doubling the
                // space.
                string space = arguments.StartsWith(" ", System.StringComparison.Ordinal) ? string.Empty : " ";
                fullCommand = fullCommand + space + arguments;
            }

            if (string.IsNullOrEmpty(fullCommand))
            {
                return;
            }

            // Inputs are checked one by one, and several can be reported. In blocking mode, the
            // first report throws and ends the loop.
            for (int i = 0; i < inputs.Count; ++i)
            {
                UserInputDTM input = inputs[i];
                if (CommandContainsInputWithBoundaryCrossing(fullCommand, input.GetVector()))
                {
                    ReportInjection(requestData, input, fullCommand, stack);
                }
            }
        }

        // Determines if there is a token that spans across the arg / input
        private bool CommandContainsInputWithBoundaryCrossing(string fullCommand, string inputValue)
        {
            // The match is case-insensitive, and only its first occurrence is examined.
            var index = fullCommand.IndexOf(inputValue, System.StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }

            // The returned token start positions are walked in order, so the loop relies on them
            // being ascending.
            var tokenIndexes = _commandTokenizerCreator(fullCommand).Tokenize();

            var previousTokenIndex = 0;
            var tokenIndex = 0;

            while (tokenIndex < tokenIndexes.Count)
            {
                var workingTokenIndex = tokenIndexes[tokenIndex];

                // We are still before the input
                if (workingTokenIndex <= index)
                {
                    previousTokenIndex = workingTokenIndex;
                    ++tokenIndex;
                    continue;
                }

                // Worked example, assuming token starts 0, 3 and 10 and a 6-character input found
                // at index 3: the match ends at 3 + 6 and 10 >= 9, so there is no crossing. If
                // a token also started at 6, then 6 < 9 and the input is reported.
                if (workingTokenIndex >= index + inputValue.Length)
                {
                    return false;
                }

                // A token starts strictly inside the matched span, so the shell would split the
                // input into more than one token.
                Logger.Debug($"Cmd Injection detected in '{fullCommand}', matched '{inputValue}' at {index}. Token boundary violation at {workingTokenIndex}");
                return true;
            }

            // No token started after the match start, so the input lies within the last token.
            return false;
        }

        /// <inheritdoc />
        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, HttpRequestDTM request, 
            string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // A null or empty input value has nothing to score.
            if (Mode == ProtectionMode.OFF || string.IsNullOrEmpty(input.Value))
            {
                return null;
            }

            // Only values that reach the definite-attack threshold and match a high-confidence
            // signature produce an evaluation.
            var eval = EvaluateDefiniteAttacksUsingPatterns(input.Value);

            // Record the sample as ineffective
            if (eval != null)
            {
                // Masking is applied to the request before it goes into the sample.
                request = _requestDataConverter.ApplyMasking(request, input, contentType);

                var sample = new ProtectRuleSampleDTM
                {
                    Request = request,
                    Details = null,
                    Stack = stack,
                    Input = input,
                    Timestamp = new ProtectRuleSampleTimestamp(input.Time)
                };

                // No request data is passed, and the result is Ineffective, because this path
                // scores input patterns without any command having run.
                _sampleRecorder.RecordSample(null, RuleId, sample, RuleAttackResult.Ineffective, true);
            }

            return eval;
        }

        /// <inheritdoc />
        public InputEvaluation EvaluateDefiniteAttacksUsingPatterns(string value)
        {
            SignatureEvaluationResult result = _evaluator.Evaluate(value, true);
            // Both conditions must hold. For example, a total score of 4 without a high-confidence
            // signature returns null, and a high-confidence match scoring 2 also returns null.
            if (result == null || result.TotalScore < DefiniteAttackThreshold ||
                !result.MatchedHighConfidenceSignature)
            {
                return null;
            }

            var eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
            ProtectHelper.AddFiltersFromResult(eval, result);
            return eval;
        }

        private void ReportInjection(RequestData data, UserInputDTM input, string fullCommand, 
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Blocking is decided once here and drives the sample's Blocked flag, its result and
            // whether to throw.
            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

            ProtectRuleSampleDTM sample = BuildReport(fullCommand, input, shouldBlock, stack);

            RuleAttackResult result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Attempt;

            // The sample is recorded before any exception, so a blocked attack is still reported.
            _sampleRecorder.RecordSample(data, RuleId, sample, result, true);

            if (shouldBlock)
            {
                // Throwing from within the command hook is how the launch is prevented.
                throw new AttackBlockedException("Command injection detected by " + Id);
            }
        }

        private ProtectRuleSampleDTM BuildReport(
            string fullCommand, UserInputDTM input, bool shouldBlock,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The first case-insensitive occurrence is located again to give the span, with an
            // exclusive end. For example, a 4-character value found at 5 gives StartIndex 5 and
            // EndIndex 9.
            var startIndex = fullCommand.IndexOf(input.Value, System.StringComparison.OrdinalIgnoreCase);
            var endIndex = startIndex + input.Value.Length;

            var details = new CmdInjectionDetailsDTM(fullCommand)
            {
                StartIndex = startIndex,
                EndIndex = endIndex,
                Input = input
            };

            // Details are sanitized, then serialized, and wrapped in JRaw so the JSON is embedded
            // as is rather than re-escaped when the sample is serialized.
            var detailsJson = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details)));

            return new ProtectRuleSampleDTM
            {
                Details = detailsJson,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
        }

        /// <summary>Logger for CmdInjectionInputTracingProtectRule</summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("CmdInjectionInputTracingProtectRule");
    }
}
