/*
 * Detects unsafe file uploads by scoring upload file names with a signature evaluator built for
 * this rule. Mode starts OFF and changes only in Configure, which reads the configured mode and
 * raises monitor-only to block. ConfigureSearchers passes searcher settings to the evaluator.
 * EvaluateInput filters inputs by mode, traits and type. Evaluate then scores the text, requires a
 * high-confidence match and applies Protect code exclusions before reporting an attack.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
	public class UnsafeFileUploadProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
	{
		public const string RuleId = "unsafe-file-upload";
		private readonly IExclusionManager _exclusionManager;
		private readonly SignatureEvaluator _evaluator;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

		public string Id => RuleId;

		/// <summary>
		/// A result counts as an attack only when the score is 3 or more and a high-confidence
		/// signature matched. For example, a score of 5 without a high-confidence match still
		/// yields null.
		/// </summary>
		public int DefiniteAttackThreshold => 3;
		public int WorthWatchingThreshold => 0;
		
		public ProtectionMode Mode { get; private set; }

		public UnsafeFileUploadProtectRule(IConfiguration config, IExclusionManager exclusionManager,
			IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
			IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
		{
			_exclusionManager = exclusionManager;
			_evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
			_stackTraceProvider = stackTraceProvider;
			_ruleModeEvaluator = ruleModeEvaluator;
			Mode = ProtectionMode.OFF;
		}

		public void Configure(IConfiguration config, AppCreationSettings appSettings)
		{
			Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.unsafe-file-upload.mode", Id, null, appSettings);
			//there is no better mode to substitute - so we only allow block or off
			if (Mode == ProtectionMode.MONITOR_ONLY)
			{
				Mode = ProtectionMode.BLOCK;
			}
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			_evaluator.Configure(searcherSettings);
		}

		public bool AppliesToInputType(UserInputType inputType)
		{
			// Header inputs are accepted here, but EvaluateInput returns null for them, so only
			// file-upload file names ever reach the evaluator.
			return inputType == UserInputType.FILE_UPLOAD_FILENAME || inputType == UserInputType.HEADER;
		}

		public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
		{
			if (Mode == ProtectionMode.OFF)
			{
				return null;
			}

			// Input marked as letters and digits only is skipped without calling the evaluator.
			if ((traits & InputTraits.AlphanumericOnly) != 0)
			{
				return null;
			}
			
			if (inputType != UserInputType.FILE_UPLOAD_FILENAME)
			{
				return null;
			}

			// It is inputName that is scored here; value is not passed on.
			return Evaluate(inputName);
		}

		private InputEvaluation Evaluate(string value)
		{
			SignatureEvaluationResult result =
				_evaluator.Evaluate(value);

			// A null result from the evaluator is passed through as no finding.
			if (result == null)
			{
				return null;
			}

			InputEvaluation attack = null;
			if (result.TotalScore >= DefiniteAttackThreshold
				&& result.MatchedHighConfidenceSignature)
			{
				// The stack trace is built only once the score qualifies. If any Protect code
				// exclusion for this rule matches it, the finding is dropped and null is returned.
				var sampleStackTrace = _stackTraceProvider.GenerateProtectStackTrace();
				if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
				    _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, sampleStackTrace))
				{
					return null;
				}

				attack = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
				ProtectHelper.AddFiltersFromResult(
					attack, result);
			}
			return attack;
		}
	}
}
