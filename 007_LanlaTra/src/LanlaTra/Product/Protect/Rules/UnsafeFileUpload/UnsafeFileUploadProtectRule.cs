/*
 * Screens the names of multipart uploads and multipart fields for attack signatures, and records
 * or blocks requests that match. Mode starts OFF, so Configure must run before EvaluateInput does
 * anything. ConfigureSearchers sets up the signature evaluator. For an enabled mode, a
 * non-excluded input and a multipart type, EvaluateInput hands the input name to Evaluate, which
 * scores it. A confident match that is not excluded by rule passes to HandleAttackVectorImpl. That
 * method records a sample and, in blocking mode, throws AttackBlockedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Core.Dtm;
using DalteNo.Logs;
using DalteNo.Reporting;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utils;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using NLog;

namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    /// <summary>
    /// A protect rule that detects unsafe file uploads.
    /// For example, a user supplies a file name:test.jpg<script>alert(1)</script>.
    /// </summary>
    public class UnsafeFileUploadProtectRule : IInputTracingProtectRule, IConfigurableProtectRule,
        IHandleAttackVectorProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("UnsafeFileUploadProtectRule");
        /// <summary>
        /// A single shared instance returned by Evaluate on every path that does not throw.
        /// </summary>
        private static readonly InputEvaluation HandledByRuleEvaluation = new InputEvaluation(EvaluationResult.HANDLED_BY_RULE);
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public string Id => "unsafe-file-upload";
        public int DefiniteAttackThreshold => 3;
        public int WorthWatchingThreshold => 0;
        public ProtectionMode Mode { get; private set; }

        public UnsafeFileUploadProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager, IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Until Configure replaces this, EvaluateInput returns null for every input.
            Mode = ProtectionMode.OFF;
        }

        public void Configure()
        {
            // The mode is looked up by this configuration key together with the rule Id.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.unsafe-file-upload.mode", this.Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            // Only file names and field names from multipart bodies are in scope.
            return inputType == UserInputType.MULTIPART_NAME || inputType == UserInputType.MULTIPART_FIELD_NAME;
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }
            // Inputs already excluded for this context are skipped before any scoring.
            if (traits.HasFlag(InputTraits.EXCLUDED_WITH_CONTEXT))
            {
                return null;
            }
            // Repeats the AppliesToInputType filter, so direct callers get the same restriction.
            if (inputType != UserInputType.MULTIPART_NAME && inputType != UserInputType.MULTIPART_FIELD_NAME)
            {
                return null;
            }

            // The input name is what gets scanned; the value argument is not passed on.
            return Evaluate(inputType, inputName);
        }

        private InputEvaluation Evaluate(UserInputType userInputType, string value)
        {
            // A null name gives null results, so the method falls through to the final return
            // without tracing.
            SignatureEvaluationResult results = (value != null) ? _evaluator.Evaluate(value, false) : null;
            // Both conditions must hold. A score of 3 with a high-confidence match counts as an
            // attack, a score of 5 without one does not, and a score of 2 with one does not
            // either.
            if ((results != null) && (results.TotalScore >= DefiniteAttackThreshold) && results.MatchedHighConfidenceSignature)
            {
                // This stack trace is used only for the exclusion check below.
                IReadOnlyList<ProtectionRuleSampleStackTraceElement> stackTrace = _stackTraceProvider.GenerateProtectStackTrace();

                IThreadData threadData = _threadDataContainer.ThreadData;
                if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stackTrace))
                {
                    // Excluded matches are neither recorded nor blocked.
                    return HandledByRuleEvaluation;
                }

                InputEvaluation eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                // These filters are later copied into the sample's input record.
                ProtectHelper.AddFiltersFromResult(eval, results);
                Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}.  Result: {EvaluationResult.MATCHED_ATTACK_SIGNATURE}");
                // This may throw in blocking mode, in which case the return below is not reached.
                HandleAttackVector(userInputType, null, value, eval);
            }
            else if (results != null)
            {
                Logger.Trace(() => $"{Id} - evaluated {userInputType} name: {value}. Result: {EvaluationResult.HANDLED_BY_RULE} (did not match attack signature)");
            }

            return HandledByRuleEvaluation;
        }

        /// <summary>
        /// If in Block mode, attempts to kill request by throwing a WAF exception. Otherwise, only records the attack.
        /// 
        /// WARNING: This method may or may not throw an exception. Do not wrap it in a try-catch.
        /// </summary>
        public void HandleAttackVector(UserInputType userInputType, string name, string value, InputEvaluation eval)
        {
            // A fresh stack trace is captured here for the recorded sample.
            HandleAttackVectorImpl(userInputType, name, value, eval, _stackTraceProvider.GenerateProtectStackTrace());
        }

        private void HandleAttackVectorImpl(UserInputType userInputType, string name, string value, InputEvaluation eval, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stackTrace)
        {
            bool blocked = ProtectHelper.IsInBlockingMode(this);
            // Both Name and Value are filled from value, and the attack is marked as confirmed.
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

            // The sample timestamp reuses the input's time, so both carry the same instant.
            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
            {
                Input = input,
                Blocked = blocked,
                Stack = stackTrace,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            // The sample is recorded before any throw, so blocked attacks are still reported, as
            // BLOCKED instead of EXPLOITED.
            _sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, sample, blocked ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED, true);

            if (blocked)
            {
                Logger.Debug(() => "Blocking detected unsafe file input.  Name: " + value);
                // Ends request handling through the exception, which callers must let propagate.
                throw new AttackBlockedException("Unsafe file upload blocked by " + Id);
            }
        }
    }
}
