/*
 * Screens the names on multipart uploads (file names and field names) against attack signatures
 * and reports confirmed unsafe uploads. EvaluateInput filters by mode, exclusion traits and input
 * type, then hands the name to Evaluate. Evaluate accepts a match only if the score reaches
 * DefiniteAttackThreshold and a high-confidence signature matched, and only if no code exclusion
 * covers the current stack. HandleAttackVector then records a sample and, in blocking mode, throws
 * to stop the request. Mode stays OFF until Configure runs, and searchers come only from
 * ConfigureSearchers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Rules.Evaluators;
using NLog;

namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        public const string RuleId= "unsafe-file-upload";
        public string Id => RuleId;

        /// <summary>
        /// Used in Evaluate as the minimum total signature score for an attack.
        /// </summary>
        public int DefiniteAttackThreshold => 3;
        public int WorthWatchingThreshold => 0;

        /// <summary>
        /// Starts as OFF in the constructor and changes only when Configure runs.
        /// </summary>
        public ProtectionMode Mode { get; private set; }

        private static readonly ILogger Logger = NLogManager.CreateLogger("UnsafeFileUploadProtectRule");

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        /// <summary>
        /// Shared instance returned on every path of Evaluate, whether or not a match was found.
        /// </summary>
        private static readonly InputEvaluation HandledByRuleEvaluation = new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);

        public UnsafeFileUploadProtectRule(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            // The rule itself is passed in, so the evaluator is built for this rule's signatures.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Until Configure runs, EvaluateInput returns null for every input.
            Mode = ProtectionMode.OFF;
        }

        /// <inheritdoc />
        ///
        /// Whether this rule should be evaluated for the given input type.
        public bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.MULTIPART_NAME:
                case UserInputType.MULTIPART_FIELD_NAME:
                    return true;
                default:
                    return false;
            }
        }

        /// <inheritdoc />
        ///
        /// Evaluate the given input using the rule signatures to detect possible unsafe file uploads.
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            switch (Mode)
            {
                case ProtectionMode.OFF:
                    return null;
            }

            // Any set Excluded bit in traits skips the input.
            if ((traits & InputTraits.Excluded) != 0)
            {
                return null;
            }
            // Repeats the AppliesToInputType check, so a caller that skips it still gets null for
            // other input types.
            switch (inputType)
            {
                case UserInputType.MULTIPART_NAME:
                case UserInputType.MULTIPART_FIELD_NAME:
                    break;
                default:
                    return null;
            }

            // Only inputName is scanned; the value argument is not passed on.
            return Evaluate(inputType, inputName);
        }


        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.unsafe-file-upload.mode", Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // False leaves out the default searchers, so only those in searcherSettings are used.
            _evaluator.Configure(searcherSettings, /*includeDefaultSearchers*/ false);
        }

        /// <summary>
        /// Evaluates the value based on the signatures.
        ///
        /// If matches found, we mark for blocking if in block mode.
        /// </summary>
        /// <param name="userInputType">The type of the user input being evaluated</param>
        /// <param name="value">User input name that we are directly evaluating</param>
        /// <returns>InputEvaluation with what occurred</returns>
        private InputEvaluation Evaluate(UserInputType userInputType, string value)
        {
            var evaluation = _evaluator.Evaluate(value, false);
            // A score of 3 with a high-confidence match goes on; a score of 2, or a score of 5
            // without a high-confidence match, returns here.
            if (evaluation == null || evaluation.TotalScore < DefiniteAttackThreshold || !evaluation.MatchedHighConfidenceSignature)
            {
                return HandledByRuleEvaluation;
            }

            // The stack is captured only after a match and is used for both the exclusion check
            // and the sample.
            var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
            // IsCodeExclusion is called only when any Protect code exclusions exist.
            if (_exclusionManager.HasCodeExclusions(Exclusions.ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(Exclusions.ExclusionMode.Protect, Id, stackTrace))
            {
                return HandledByRuleEvaluation;
            }
            // This evaluation only gathers filters for the sample; it is not returned to the
            // caller.
            var inputEvaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
            ProtectHelper.AddFiltersFromResult(inputEvaluation, evaluation);

            Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}.  Result: {EvaluationResult.MATCHED_ATTACK_SIGNATURE}");
            HandleAttackVector(userInputType, value, inputEvaluation, stackTrace);

            // The match has already been reported or blocked in HandleAttackVector, so the caller
            // still gets the shared handled result.
            return HandledByRuleEvaluation;
        }

        private void HandleAttackVector(UserInputType userInputType, string value, InputEvaluation eval, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stackTrace)
        {
            var inBlockingMode = ProtectHelper.IsInBlockingMode(this);

            // The upload name is used as both Name and Value, because the name is the only input
            // scanned.
            var input = new UserInputDTM
            {
                Type = userInputType,
                Name = value,
                Value = value,
                Filters = eval.Filters.ToList(),
                ConfirmedAttack = true,
                Effective = false,
                Time = DateTime.UtcNow
            };

            ProtectRuleSampleDTM protectRuleSampleDTM = new ProtectRuleSampleDTM
            {
                Input = input,
                Blocked = inBlockingMode,
                Stack = stackTrace,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            var attackResult = inBlockingMode ? RuleAttackResult.BLOCKED : RuleAttackResult.DETECTED;
            // Recorded before any throw, so blocked attacks are still reported.
            _sampleRecorder.RecordSample(_requestContext.Current, Id, protectRuleSampleDTM, attackResult, reportEvent: true);

            if (inBlockingMode)
            {
                Logger.Debug(() => $"Blocking detected unsafe file input.  Name: {value}");
                // Propagates out of EvaluateInput, so the input is never treated as handled.
                throw new AttackBlockedException($"Unsafe file upload blocked by {Id}");
            }
        }
    }
}
