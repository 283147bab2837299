/*
 * Inspects the names of multipart upload parts for attack signatures and, on a confident match,
 * records the attempt and may block the request. Configure sets the mode from configuration, and
 * ConfigureSearchers loads the signature settings. EvaluateInput filters by mode, exclusion trait
 * and input type. Evaluate then scores the name and checks rule exclusions for the current request
 * and stack. A confirmed match flows into HandleAttackVector, which records a sample and throws
 * AttackBlockedException when the rule is in blocking mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using NLog;

namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    public class UnsafeFileUploadProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IHandleAttackVectorProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("UnsafeFileUploadProtectRule");
        /// <summary>
        /// One shared instance is returned for every input the rule has looked at, whether or not a
        /// sample was recorded.
        /// </summary>
        private static readonly InputEvaluation HandledByRuleEvaluation = new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;

        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public string Id => "unsafe-file-upload";
        /// <summary>
        /// A match must reach this total score, so a high-confidence signature scoring 2 is still
        /// ignored.
        /// </summary>
        public int DefiniteAttackThreshold => 3;
        public int WorthWatchingThreshold => 0;

        public ProtectionMode Mode { get; private set; }

        public UnsafeFileUploadProtectRule(
            IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory
        )
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Until Configure runs, EvaluateInput returns null for every input.
            Mode = ProtectionMode.OFF;
        }

        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.unsafe-file-upload.mode", Id);
        }

        public void ConfigureSearchers(DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            return inputType == UserInputType.MULTIPART_NAME ||
                   inputType == UserInputType.MULTIPART_FIELD_NAME;
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // Null means the rule did not examine the input, which differs from
            // HandledByRuleEvaluation returned once it has.
            if (Mode == ProtectionMode.OFF) return null;
            if ((traits & InputTraits.Excluded) != 0) return null;
            // This repeats AppliesToInputType, so callers that skip that check are still filtered.
            if (inputType != UserInputType.MULTIPART_NAME && inputType != UserInputType.MULTIPART_FIELD_NAME) return null;

            // Only the input name is scored; the value argument is not passed on.
            return Evaluate(inputType, inputName);
        }

        private InputEvaluation Evaluate(UserInputType userInputType, string value)
        {
            // A null name gives a null result and falls into the benign branch without logging.
            SignatureEvaluationResult result = value != null ? _evaluator.Evaluate(value, false) : null;
            // Both conditions must hold. A score of 3 without a high-confidence signature, or a
            // high-confidence match scoring 2, is treated as benign.
            if (result == null || result.TotalScore < DefiniteAttackThreshold || !result.MatchedHighConfidenceSignature)
            {
                if (result != null)
                {
                    Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}. Result: {EvaluationResult.HANDLED_BY_RULE} (did not match attack signature)");
                }

                return HandledByRuleEvaluation;
            }

            // The stack is captured before the exclusion check so that exclusions tied to the call
            // site can be applied.
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stackTrace = _stackTraceProvider.GenerateProtectStackTrace();

            IThreadData threadData = _threadDataContainer.ThreadData;
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stackTrace))
            {
                return HandledByRuleEvaluation;
            }

            var eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
            ProtectHelper.AddFiltersFromResult(eval, result);
            Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}.  Result: {EvaluationResult.MATCHED_ATTACK_SIGNATURE}");
            // In blocking mode this throws, so the return below is reached only when the attack is
            // merely recorded.
            HandleAttackVector(userInputType, null, value, eval);

            return HandledByRuleEvaluation;
        }

        public void HandleAttackVector(UserInputType userInputType, string name, string value, InputEvaluation eval)
        {
            // A fresh stack trace is generated here, so the call site is captured at the point of
            // handling.
            HandleAttackVectorImpl(userInputType, name, value, eval, _stackTraceProvider.GenerateProtectStackTrace());
        }

        private void HandleAttackVectorImpl(UserInputType userInputType, string name, string value, InputEvaluation eval, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stackTrace)
        {
            // The evaluated string is stored as both Name and Value; the name parameter is not
            // used.
            UserInputDTM input = new UserInputDTM
            {
                Type = userInputType,
                Name = value,
                Value = value,
                Filters = eval.Filters.ToList(),
                ConfirmedAttack = true,
                Effective = false,
                Time = DateTime.UtcNow
            };

            var blocked = ProtectHelper.IsInBlockingMode(this);

            var attackResult = blocked ? RuleAttackResult.BLOCKED_WITH_EXCEPTION : RuleAttackResult.ATTEMPTED;

            var ruleSample = new ProtectRuleSampleDTM()
            {
                Input = input,
                Blocked = blocked,
                Stack = stackTrace,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            // The sample is recorded before any throw, so blocked attempts are reported too.
            _sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, ruleSample, attackResult, true);

            if (blocked)
            {
                Logger.Debug(() => "Blocking detected unsafe file input.  Name: " + value);
                // Blocking takes effect by throwing: the exception unwinds through Evaluate and
                // EvaluateInput to whatever invoked the rule.
                throw new AttackBlockedException("Unsafe file upload blocked by " + Id);
            }
        }
    }
}
