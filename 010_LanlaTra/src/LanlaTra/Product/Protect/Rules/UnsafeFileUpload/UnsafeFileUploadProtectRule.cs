/*
 * Scores the names of multipart upload inputs against attack signatures and reports the ones that
 * reach a definite-attack score. Configure must run first, because Mode stays OFF until then and
 * EvaluateInput returns null while it is OFF. ConfigureSearchers passes searcher settings to the
 * signature evaluator that the constructor builds. A high-confidence match that no exclusion
 * covers goes to HandleAttackVector, which records a sample and throws when the rule is in
 * blocking mode.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using NLog;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IHandleAttackVectorProtectRule
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        private static readonly ILogger Logger = NLogManager.CreateLogger("UnsafeFileUploadProtectRule");
        /// <summary>
        /// One shared instance is returned for every handled outcome, so no new evaluation is
        /// allocated for each input.
        /// </summary>
        private static readonly InputEvaluation HandledByRuleEvaluation = new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);


        public string Id => "unsafe-file-upload";
        /// <summary>
        /// A total score of 3 or more counts as a definite attack, while a score of 2 goes to the
        /// else branch and is only logged.
        /// </summary>
        public int DefiniteAttackThreshold => 3;
        public int WorthWatchingThreshold => 0;

        public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;


        public UnsafeFileUploadProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager,
            IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // The evaluator is built once from this rule and the configuration, and
            // ConfigureSearchers reconfigures it later.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
        }


        public void Configure()
        {
            // The mode comes from the rule's own configuration key together with its Id.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.unsafe-file-upload.mode", Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            // Only the two multipart name input types apply, and every other type is ignored.
            return inputType == UserInputType.MULTIPART_NAME || inputType == UserInputType.MULTIPART_FIELD_NAME;
        }


        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value,
            InputTraits traits)
        {
            // A null result means this rule gives no evaluation for the input.
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }

            // The test masks the traits with MULTIPART, and any input that has that bit set
            // returns null.
            bool isMultipartName = (traits & InputTraits.MULTIPART) != 0;
            if (isMultipartName)
            {
                return null;
            }

            // This repeats the AppliesToInputType test, so a caller that skips that check still
            // gets null for other input types.
            if (inputType != UserInputType.MULTIPART_NAME && inputType != UserInputType.MULTIPART_FIELD_NAME)
            {
                return null;
            }

            // The input's name is what gets scored here, not its value.
            return Evaluate(inputType, inputName);
        }


        private InputEvaluation Evaluate(UserInputType userInputType, string value)
        {
            // A null value skips the evaluator, so the else branch returns the handled result
            // without logging.
            SignatureEvaluationResult evaluation = value != null ? _evaluator.Evaluate(value, false) : null;
            // For example, a score of 3 with a high-confidence signature takes the attack path,
            // while a score of 3 without one returns the handled result.
            if (evaluation != null && evaluation.TotalScore >= DefiniteAttackThreshold)
            {
                if (!evaluation.MatchedHighConfidenceSignature)
                {
                    Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}. " +
                        $"Result: {EvaluationResult.HANDLED_BY_RULE} (did not match attack signature)");
                    return HandledByRuleEvaluation;
                }

                var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
                IThreadData threadData = _threadDataContainer.ThreadData;

                // Exclusions are checked against the current request, its activity and the
                // captured stack.
                if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stackTrace))
                {
                    return HandledByRuleEvaluation;
                }

                InputEvaluation inputEval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                // The filters copied here from the evaluation later fill the Filters list of the
                // recorded input.
                ProtectHelper.AddFiltersFromResult(inputEval, evaluation);
                Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}.  Result: {EvaluationResult.MATCHED_ATTACK_SIGNATURE}");
                // In blocking mode this call throws, so the return below is reached only when the
                // rule does not block.
                HandleAttackVector(userInputType, null, value, inputEval);
            }
            else
            {
                if (evaluation != null)
                {
                    Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}. " +
                        $"Result: {EvaluationResult.HANDLED_BY_RULE} (did not match attack signature)");
                }
            }
            return HandledByRuleEvaluation;
        }

        public void HandleAttackVector(UserInputType userInputType, string name, string value, InputEvaluation eval)
        {
            // The stack trace is captured at the moment this public entry point is called.
            HandleAttackVectorImpl(userInputType, name, value, eval, _stackTraceProvider.GenerateProtectStackTrace());
        }

        private void HandleAttackVectorImpl(UserInputType userInputType, string name, string value, InputEvaluation eval,
            System.Collections.Generic.IReadOnlyList<ProtectionRuleSampleStackTraceElement> stackTrace)
        {
            bool blocked = ProtectHelper.IsInBlockingMode(this);

            // The same timestamp fills both the input's Time and the sample's Timestamp.
            UserInputDTM userInput = new UserInputDTM
            {
                Type = userInputType,
                Name = value,
                Value = value,
                Filters = new System.Collections.Generic.List<string>(eval.Filters),
                ConfirmedAttack = true,
                Effective = false,
                Time = DateTime.UtcNow
            };

            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
            {
                Input = userInput,
                Blocked = blocked,
                Stack = stackTrace,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            // Blocking mode reports the result as Blocked, and any other mode reports it as
            // Exploited.
            RuleAttackResult ruleAttackResult = blocked ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

            // The sample is recorded before the throw, so blocked attacks are also reported.
            _sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, sample,
                ruleAttackResult, true);

            if (blocked)
            {
                Logger.Debug(() => "Blocking detected unsafe file input.  Name: " + value);
                // The exception leaves EvaluateInput and goes up to its caller.
                throw new AttackBlockedException("Unsafe file upload blocked by " + Id);
            }
        }
    }
}
