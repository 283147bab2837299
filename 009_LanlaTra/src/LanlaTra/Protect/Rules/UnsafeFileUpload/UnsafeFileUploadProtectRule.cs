/*
 * Protect rule that flags multipart upload inputs matching high-confidence attack signatures. It
 * starts OFF. Configure reads its mode from configuration and caps it at BLOCK_AT_PERIMETER, and
 * ConfigureSearchers passes searcher settings to the signature evaluator built in the constructor.
 * EvaluateInput filters by mode, input traits and input type, then Evaluate runs the signature
 * evaluator. For a definite match, Evaluate checks code exclusions against a freshly generated
 * stack trace before returning a MATCHED_ATTACK_SIGNATURE result with its filters.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.Evaluators;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        public const string RuleId = "unsafe-file-upload";
        public string Id => RuleId;
        public int DefiniteAttackThreshold => 3; // only matches signatures so it's always 'definite'
        /// <summary>
        /// Zero leaves no worth-watching band below the definite threshold, and Evaluate reports
        /// only results that reach DefiniteAttackThreshold.
        /// </summary>
        public int WorthWatchingThreshold => 0;
        public ProtectionMode Mode { get; private set; }

        private readonly IExclusionManager _exclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public UnsafeFileUploadProtectRule(
            IConfiguration config,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            // Until Configure runs, the rule stays OFF, so EvaluateInput returns null for every
            // input.
            Mode = ProtectionMode.OFF;
        }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // After the cap below, the stored Mode can be OFF or a lower mode, but never BLOCKING.
            var newMode = _ruleModeEvaluator.GetMode(config, "protect.rules.unsafe-file-upload.mode", Id, null, appSettings);

            if (newMode == ProtectionMode.BLOCKING) // Never exceed this
                newMode = ProtectionMode.BLOCK_AT_PERIMETER;

            Mode = newMode;
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // Searcher settings reach only the signature evaluator; the rule's mode is set
            // separately in Configure.
            _evaluator.Configure(searcherSettings);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            // MULTIPART_NAME is the filename, MULTIPART_FIELD_NAME is the form field name.
            return inputType == UserInputType.MULTIPART_NAME || inputType == UserInputType.MULTIPART_FIELD_NAME;
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // We support both enumeration and protection on this one (protection means blocking in this case).
            var mode = Mode;
            // OFF returns before any trait or input-type check, so a disabled rule does no work
            // per input.
            if (mode == ProtectionMode.OFF)
                return null;

            // Don't evaluate alphanumeric if we are using a smart filter.
            if ((traits & InputTraits.AlphanumericOnly) != 0)
                return null;

            // AppliesToInputType also accepts MULTIPART_FIELD_NAME, but only MULTIPART_NAME inputs
            // reach the evaluator here, and the text scanned is inputName, not value.
            if (inputType != UserInputType.MULTIPART_NAME)
                return null;

            return Evaluate(inputName);
        }

        /// <summary>
        /// Returns null in each of these cases: the evaluator finds nothing, the score or
        /// confidence is too low, or a code exclusion matches the current stack.
        /// </summary>
        private InputEvaluation Evaluate(string value)
        {
            var evalResult = _evaluator.Evaluate(value);
            if (evalResult == null)
                return null;

            InputEvaluation retval = null;

            // Both conditions must hold: a score of 3 or more without a high-confidence signature
            // gives null.
            if (evalResult.TotalScore >= DefiniteAttackThreshold && evalResult.MatchedHighConfidenceSignature)
            {
                // The stack trace is built only after a match passes the threshold, so inputs that
                // don't match never pay for it.
                List<ProtectionRuleSampleStackTraceElement> protectStackTrace = _stackTraceProvider.GenerateProtectStackTrace();

                // If exclusions are enabled, check them
                if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
                {
                    // If we should skip processing due to stack trace matching an exclusion, skip it
                    if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, protectStackTrace))
                        return null;
                }
                // Filters from evalResult are attached to the returned evaluation through
                // ProtectHelper.
                retval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                ProtectHelper.AddFiltersFromResult(retval, evalResult);
            }

            return retval;
        }
    }
}
