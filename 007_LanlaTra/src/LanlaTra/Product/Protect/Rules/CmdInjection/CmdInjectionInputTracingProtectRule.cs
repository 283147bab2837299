/*
 * Detects command injection by following user input into executed commands. EvaluateInput flags
 * inputs as worth watching. When a command runs, OnCommandExecuted rebuilds the command line,
 * tokenizes it with a shell tokenizer chosen by operating system, and reports each input held for
 * this rule whose matched text crosses a token boundary; in blocking mode the report throws.
 * ProbeAnalysisEvaluation scores one input against signatures and records definite attacks as
 * ineffective samples. The rule starts OFF, and every entry point does nothing until Configure
 * sets a mode.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared.Exclusions;
using NLog;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    public class CmdInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IProbeAnalysisProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CmdInjectionInputTracingProtectRule));

        /// <summary>
        /// Used as the key for code exclusions, for the inputs fetched from the protect context and
        /// for every recorded sample.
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
        /// Picked once in the constructor, so every command is split by the same shell grammar for
        /// the process's lifetime.
        /// </summary>
        private readonly Func<string, ICommandTokenizer> _commandTokenizerCreator;
        /// <summary>
        /// Built once and shared, so each worth-watching result is this same instance, with one
        /// filter match scored 0.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation;
        private const string WorthWatchingV2Id = "CMDI-WORTH-WATCHING-V2";

        public ProtectionMode Mode { get; private set; }
        public string Id => RuleId;
        /// <summary>
        /// A signature result counts as a definite attack only when its total score reaches this
        /// value and it matched a high-confidence signature.
        /// </summary>
        public int DefiniteAttackThreshold => 3;
        public int WorthWatchingThreshold => 2;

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
            this._protectDataSanitizer = _protectDataSanitizer;
            // The evaluator is built for this rule instance and is tuned later through
            // ConfigureSearchers.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);

            // Windows hosts get the Windows shell tokenizer and all other hosts get the Bash
            // tokenizer.
            _commandTokenizerCreator = runtimeUtil.OsWindows
                ? (Func<string, ICommandTokenizer>)(s => new WindowsShellCommandTokenizer(s))
                : s => new BashCommandTokenizer(s);

            // OFF makes EvaluateInput, OnCommandExecuted and ProbeAnalysisEvaluation return at
            // once until Configure replaces it.
            Mode = ProtectionMode.OFF;

            _worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            _worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id, 0);
        }

        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection.mode", Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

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
                case UserInputType.MULTIPART_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    return true;
                default:
                    return false;
            }
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }

            // Every checker result other than WORTH_WATCHING leads to null, so no evaluation is
            // attached to the input.
            if (CmdiWorthWatchingChecker.Evaluate(value, traits) != EvaluationResult.WORTH_WATCHING)
            {
                return null;
            }
            return _worthWatchingV2Evaluation;
        }

        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }
            // With no file name and no arguments there is no command text to match.
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                return;
            }

            // The cheap HasCodeExclusions test runs first, so the stack is only examined when
            // protect code exclusions exist.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack, out _))
            {
                return;
            }

            // The lambda overload defers building the message until trace logging is enabled.
            Logger.Trace(() => $"{Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            var requestData = _requestContext.Current;
            if (requestData == null)
            {
                Logger.Warn("No request context found during command evaluation");
                return;
            }

            var protectContext = requestData.ProtectContext;
            if (protectContext == null)
            {
                Logger.Warn("No RASP context found during command evaluation");
                return;
            }

            // Without tracked inputs for this rule id there is nothing to look for in the command.
            var inputs = protectContext.GetInputs(Id);
            if (inputs.Count == 0)
            {
                return;
            }

            // "ls" with arguments "-la" becomes "ls -la"; with " -la" no second space is added. A
            // null file name with "x" gives " x", because C# concatenates null as empty.
            var fullCommand = fileName;
            if (!string.IsNullOrEmpty(arguments))
            {
                fullCommand += (arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ") + arguments;
            }

            if (string.IsNullOrEmpty(fullCommand))
            {
                return;
            }

            // Each input is checked separately. In blocking mode the first report throws, so later
            // inputs go unchecked.
            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (CommandContainsInputWithBoundaryCrossing(fullCommand, input.GetVector()))
                {
                    ReportInjection(requestData, input, fullCommand, stack);
                }
            }
        }

        /// <summary>
        /// Finds the input's first case-insensitive match, then walks token end offsets. Tokens
        /// that end at or before the match are skipped. The first token that ends after the match
        /// start decides the result: the input crosses a boundary only if that token ends before
        /// the match ends. Example: tokens ending at 3 and 8, an input of length 4 at index 2: 3
        /// &gt; 2 and 3 &lt; 6, so the result is true.
        /// </summary>
        private bool CommandContainsInputWithBoundaryCrossing(string fullCommand, string inputValue)
        {
            // Only the first occurrence is tested, and a later occurrence that crosses a boundary
            // is not found.
            var startIndex = fullCommand.IndexOf(inputValue, StringComparison.OrdinalIgnoreCase);
            if (startIndex < 0)
            {
                return false;
            }

            // The loop below treats each value as the offset where a token ends, in ascending
            // order.
            var tokens = _commandTokenizerCreator(fullCommand).Tokenize();
            var tokenStart = 0;
            for (var j = 0; j < tokens.Count; j++)
            {
                var endIndex = tokens[j];
                if (endIndex <= startIndex)
                {
                    tokenStart = endIndex;
                    continue;
                }

                // A token ending at or past startIndex plus the input length means the input did
                // not straddle that boundary. Example: tokens ending at 3 and 8, input of length 4
                // at index 4: 8 >= 4+4 returns false.
                if (endIndex >= startIndex + inputValue.Length)
                {
                    return false;
                }

                Logger.Debug($"Cmd Injection detected in '{fullCommand}', matched '{inputValue}' at {startIndex}. Token boundary violation at {endIndex}");
                return true;
            }

            // Every token ended at or before the match start, so no boundary falls inside the
            // input.
            return false;
        }

        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, DalteNo.TeamServerMessages.HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // An empty input value cannot carry a signature, so no evaluation is made.
            if (Mode == ProtectionMode.OFF || string.IsNullOrEmpty(input.Value))
            {
                return null;
            }

            var evaluation = EvaluateDefiniteAttacksUsingPatterns(input.Value);
            if (evaluation != null)
            {
                // Masking is applied before the request is stored in the sample.
                request = _requestDataConverter.ApplyMasking(request, input, contentType);

                var sample = new ProtectRuleSampleDTM
                {
                    Request = request,
                    Details = null,
                    Stack = stack,
                    Input = input,
                    Timestamp = new ProtectRuleSampleTimestamp(input.Time)
                };

                // No request data is passed and the result is Ineffective: this path only records
                // and never blocks.
                _sampleRecorder.RecordSample(null, RuleId, sample, RuleAttackResult.Ineffective, true);
            }

            return evaluation;
        }

        public InputEvaluation EvaluateDefiniteAttacksUsingPatterns(string value)
        {
            var evaluation = _evaluator.Evaluate(value, true);
            if (evaluation == null)
            {
                return null;
            }

            // Both conditions must hold: a score of 3 without a high-confidence signature, or a
            // high-confidence match scoring 2, returns null.
            if (evaluation.TotalScore >= DefiniteAttackThreshold && evaluation.MatchedHighConfidenceSignature)
            {
                var returnValue = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                ProtectHelper.AddFiltersFromResult(returnValue, evaluation);
                return returnValue;
            }

            return null;
        }
        
        private void ReportInjection(RequestData data, UserInputDTM input, string fullCommand, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The sample is recorded before any throw, so blocked attacks are still reported,
            // marked Blocked rather than Exploited.
            var shouldBlock = this.IsInBlockingMode();
            var sample = BuildReport(fullCommand, input, shouldBlock, stack);
            _sampleRecorder.RecordSample(data, RuleId, sample, shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited, true);

            if (shouldBlock)
            {
                throw new AttackBlockedException($"Command injection detected by {Id}");
            }
        }

        private ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, bool shouldBlock, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Repeats the detection search so the reported span matches what was flagged; the end
            // is exclusive. For "ping x;ls" and input ";ls", start is 6 and end is 9.
            var startIndex = fullCommand.IndexOf(input.Value, StringComparison.OrdinalIgnoreCase);
            var endIndex = startIndex + input.Value.Length;
            var details = new CmdInjectionDetailsDTM(fullCommand)
            {
                StartIndex = startIndex,
                EndIndex = endIndex,
                Input = input
            };

            // The sanitized details are serialized once and embedded as raw JSON, so the sample
            // keeps that text as it is.
            var detailsElement = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details)));

            var sample = new ProtectRuleSampleDTM()
            {
                Details = detailsElement,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
            return sample;
        }
    }
}
