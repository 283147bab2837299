/*
 * Checks the names of multipart request inputs against attack signatures and reacts when an unsafe
 * file upload is detected. Configure must run first, because Mode starts OFF and EvaluateInput
 * returns null while it stays OFF. ConfigureSearchers passes searcher settings to the signature
 * evaluator. A qualifying input goes from EvaluateInput to Evaluate, which scores the name, builds
 * a protect stack trace and checks it against code exclusions. A confirmed attack then goes to
 * HandleAttackVector, which records a sample and, in blocking mode, throws AttackBlockedException.
 */
using NLog;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.Evaluators;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.Rules;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
    // Unsafe file upload protect rule.
    public class UnsafeFileUploadProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        // Our logger.
        private static readonly ILogger Logger = NLogManager.CreateLogger("UnsafeFileUploadProtectRule");

        // The rule id
        public const String RuleId = "unsafe-file-upload";

        // Gets the id
        public String Id { get { return RuleId; } }

        // Used when the rule is evaluated and no attack was detected
        private static readonly InputEvaluation HandledByRuleEvaluation = new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;

        private readonly IExclusionManager _exclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        // Gets our definite attack threshold
        public int DefiniteAttackThreshold { get { return 3; } }

        // Gets our worth watching threshold
        public int WorthWatchingThreshold { get { return 0; } }

        // Gets or sets the current protection mode
        public ProtectionMode Mode { get; private set; }

        // Instantiates a new unsafe file upload protect rule.
        public UnsafeFileUploadProtectRule(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            // The factory receives this rule, so it is given the rule's thresholds and Id before
            // the other fields are assigned.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Every evaluation is disabled until Configure replaces this mode.
            Mode = ProtectionMode.OFF;
        }

        public void Configure()
        {
            // The mode comes from the rule-specific key "protect.rules.unsafe-file-upload.mode",
            // resolved through the mode evaluator together with the rule Id.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.unsafe-file-upload.mode", Id);

        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            return inputType == UserInputType.MULTIPART_NAME || inputType == UserInputType.MULTIPART_FIELD_NAME;
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, String inputName, String value, InputTraits traits)
        {
            // Null tells the caller this rule did not evaluate the input. That differs from
            // HandledByRuleEvaluation, which is returned once the rule has run. An input whose
            // traits lack the MULTIPART bit is skipped even when its type matches.
            if (Mode == ProtectionMode.OFF || (traits & InputTraits.MULTIPART) == 0)
                return null;

            if (inputType == UserInputType.MULTIPART_NAME || inputType == UserInputType.MULTIPART_FIELD_NAME)
                return Evaluate(inputType, inputName);

            return null;
        }

        /* Evaluates an input for attacks.
         * Always returns the handled-by-rule evaluation. */
        private InputEvaluation Evaluate(UserInputType userInputType, String value)
        {
            var result = _evaluator.Evaluate(value, false);
            // Both conditions must hold. A total score of 3 with a high-confidence signature match
            // counts as an attack. A score of 5 without such a match does not.
            if (result != null && result.TotalScore >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
            {
                // The stack is built only for likely attacks, and it is used both for the
                // exclusion check and for the recorded sample.
                var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();

                /* If this stack matches a procode exclusion, then don't do anything. */
                if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect)
                    && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, this.Id, stackTrace))
                    return HandledByRuleEvaluation;

                var eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                // The filters from the signature result are copied onto the evaluation so they can
                // be put into the sample input.
                ProtectHelper.AddFiltersFromResult(eval, result);

                Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}.  Result: {EvaluationResult.MATCHED_ATTACK_SIGNATURE}");

                // The attack evaluation is not returned. In non-blocking mode, control falls
                // through to HandledByRuleEvaluation below.
                HandleAttackVector(userInputType, value, eval, stackTrace);
            }

            return HandledByRuleEvaluation;
        }

        // Handles an attack vector by the unsafe file - either throws a security exception or records a sample
        private void HandleAttackVector(UserInputType userInputType, String value, InputEvaluation eval,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stackTrace)
        {
            // The blocking decision is read once, so the sample's Blocked flag, its attack result
            // and the throw all agree.
            var blocking = ProtectHelper.IsInBlockingMode(this);
            // The evaluated name is stored as both Name and Value. The input is marked as a
            // confirmed attack with Effective set to false.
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

            var sample = new ProtectRuleSampleDTM
            {
                Input = input,
                Blocked = blocking,
                Stack = stackTrace,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            // The sample is recorded before any throw, so a blocked request still produces a
            // BLOCKED sample. Without blocking, the result is recorded as EXPLOITED.
            _sampleRecorder.RecordSample(_requestContext.Current, Id, sample, blocking ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED, true);
            if (blocking)
            {
                Logger.Debug(() => {  return "Blocking detected unsafe file input.  Name: " + value; });
                // The exception ends request processing. The caller never receives an evaluation
                // for this input.
                throw new AttackBlockedException("Unsafe file upload blocked by " + Id);
            }
        }
    }
}
