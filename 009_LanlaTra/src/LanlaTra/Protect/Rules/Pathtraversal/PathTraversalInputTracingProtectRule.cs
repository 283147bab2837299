/*
 * Detects path traversal in two stages that share the request's protect context. EvaluateInput
 * scores each user input of an accepted type with a signature evaluator as the request is read,
 * and rates it as a matched attack signature or as worth watching. Later, OnFileOpened takes the
 * inputs that the protect context returns for this rule's id and reports each one whose trimmed
 * vector appears in the opened path. URI inputs go to a second evaluator that also gets HPP
 * settings. Mode starts OFF and only Configure changes it; each match is recorded as a sample with
 * a stack trace, and in blocking mode an AttackBlockedException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
	public class PathTraversalInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
	{
		private const String RuleId = "path-traversal";

		/// <summary>
		/// Shared static result for the no-input case; it is returned to callers rather than a new
		/// list, so it must stay empty and never be added to.
		/// </summary>
		private static readonly List<PathTraversalDetailsDTM> EmptyPathTraversalList = new List<PathTraversalDetailsDTM>();

		private readonly IRequestContext requestContext;

		private readonly IProtectSampleRecorder sampleRecorder;

		private readonly IExclusionManager exclusionManager;

		private readonly SignatureEvaluator signatureEvaluator;

		/// <summary>
		/// Built exactly like signatureEvaluator, but it is used only for URI inputs and is the
		/// only evaluator given the HPP list in ConfigureSearchers.
		/// </summary>
		private readonly SignatureEvaluator _pathPatternSignatureEvaluator;

		private readonly IStackTraceProvider stackTraceProvider;

		private readonly IProtectRuleModeEvaluator ruleModeEvaluator;

		private ProtectionMode mode;

		public string Id
		{
			get { return RuleId; }
		}

		public ProtectionMode Mode
		{
			get => this.mode;
			private set => mode = value;
		}

		/// <summary>
		/// EvaluateInput needs this score and a high-confidence signature together to report an
		/// attack; a score of 3 without a high-confidence match still reaches WORTH_WATCHING
		/// because 3 is at least WorthWatchingThreshold.
		/// </summary>
		public int DefiniteAttackThreshold => 3;

		public int WorthWatchingThreshold => 1;

		public PathTraversalInputTracingProtectRule(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
		{
			this.requestContext = requestContext;
			this.sampleRecorder = sampleRecorder;
			this.exclusionManager = exclusionManager;
			this.stackTraceProvider = stackTraceProvider;
			this.signatureEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
			this._pathPatternSignatureEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
			this.ruleModeEvaluator = ruleModeEvaluator;
			// The rule stays inert, with EvaluateInput and OnFileOpened returning at once, until
			// Configure sets a mode.
			this.Mode = ProtectionMode.OFF;
		}

		public void Configure(IConfiguration config, AppCreationSettings appSettings)
		{
			// When protect.enable_rep is true, BLOCKING is raised to BLOCK_AT_PERIMETER; every
			// other mode is kept as read.
			this.Mode = this.ruleModeEvaluator.GetMode(config, "protect.rules.path-traversal.mode", Id, null, null);
			if (config.GetBoolValue("protect.enable_rep"))
			{
				if (this.Mode == ProtectionMode.BLOCKING)
				{
					this.Mode = ProtectionMode.BLOCK_AT_PERIMETER;
				}
			}
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			this.signatureEvaluator.Configure(searcherSettings);
			this._pathPatternSignatureEvaluator.Configure(searcherSettings);
			// The two strings are passed as they are, and only to the URI evaluator; the general
			// evaluator gets no HPP configuration.
			List<String> global_uri_hpp_list = new List<String>();
			global_uri_hpp_list.Add("12");
			global_uri_hpp_list.Add("3000");
			this._pathPatternSignatureEvaluator.ConfigureHPP(global_uri_hpp_list);
		}

		public bool AppliesToInputType(UserInputType inputType)
		{
			// Only these input types are accepted; any other type returns false.
			switch (inputType)
			{
				case UserInputType.BODY:
				case UserInputType.URI:
				case UserInputType.COOKIE_NAME:
				case UserInputType.COOKIE_VALUE:
				case UserInputType.PARAMETER_NAME:
				case UserInputType.PARAMETER_VALUE:
				case UserInputType.JSON_VALUE:
				case UserInputType.MULTIPART_VALUE:
				case UserInputType.MULTIPART_NAME:
				case UserInputType.XML_VALUE:
				case UserInputType.DWR_VALUE:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns null when there is nothing to report. Cheap checks come first, so mode, length,
		/// traits and input name can end the call before any signature work; value must not be null
		/// because its Length is read.
		/// </summary>
		public InputEvaluation EvaluateInput(UserInputType inputType, String inputName, String value, InputTraits traits)
		{
			// Check the rule mode
			if (Mode == ProtectionMode.OFF)
			{
				return null;
			}

			const int PATH_TRAVERSAL_MIN_INPUT_LENGTH = 8; // Shorter inputs are not evaluated

			// Check lengths and try to quit early
			if (value.Length < PATH_TRAVERSAL_MIN_INPUT_LENGTH)
			{
				return null;
			}
			// Check for excluded traits
			if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
			{
				return null;
			}

			// Exclude password fields
			if (IsPasswordInputName(inputName))
			{
				return null;
			}

			// Only the trimmed copy is scored; the raw value is kept for the NUL check further
			// down.
			var trimmedValue = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(value);
			InputEvaluation evaluation = null;

			SignatureEvaluationResult result = inputType == UserInputType.URI
				? this._pathPatternSignatureEvaluator.Evaluate(trimmedValue)
				: this.signatureEvaluator.Evaluate(trimmedValue);

			if (result != null)
			{
				// Worked case: a total of 4 with a high-confidence signature gives
				// MATCHED_ATTACK_SIGNATURE, a total of 2 gives WORTH_WATCHING, and a total of 0
				// leaves evaluation null.
				int totalScore = result.TotalScore;
				if (totalScore >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
				{
					evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
					ProtectHelper.AddFiltersFromResult(evaluation, result);
				}
				// Probably a poorly-formed, benign request
				else if (totalScore >= WorthWatchingThreshold)
				{
					evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
					ProtectHelper.AddFiltersFromResult(evaluation, result);
				}
			}

			if (evaluation != null)
			{
				// an attack or a suspect input was found
				return evaluation;
			}

            // Reached only when scoring found nothing; a NUL character anywhere in the raw value
            // still marks the input as worth watching, but without filters.
            if (value.IndexOf('\0') != -1)
            {
                return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            }
            return null;
		}

		/// <summary>
		/// String.Contains is ordinal and case-sensitive, so "passwordField" and "userpwd" are
		/// excluded, while "Password" is excluded only if it also contains "pwd", which it does
		/// not.
		/// </summary>
		private static Boolean IsPasswordInputName(String akd)
		{
			if (String.IsNullOrEmpty(akd))
			{
				return false;
			}

			// A password is never path traversal related
			if (akd.Contains("pass"))
			{
				return true;
			}

			return akd.Contains("pwd");
		}

		/// <summary>
		/// Runs when a file is opened and links the open to inputs already flagged for this
		/// request. Nothing is reported without a protect context or flagged inputs.
		/// </summary>
		public void OnFileOpened(string filePath, string trimmedPath)
		{
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (String.IsNullOrEmpty(filePath))
            {
                return;
            }

            RequestContext current = this.requestContext.Current;

            if (current.ProtectContext == null)
            {
                Logging.LogWarning("PathTraversalRule: No RASP context found during file opening - " + filePath);
                return;
            }

            // only check worth watching /danger list input
            List<UserInputDTM> inputs = current.ProtectContext.GetInputs(this.Id);
            if (inputs == null || inputs.Count == 0)
            {
                Logging.LogVerbose(() => "PathTraversalRule: No rules worth watching were found during file opening - " + filePath);
                return;
            }

            // this is duplicating info in case of blocking
            bool block = ProtectHelper.IsInBlockingMode(this);
            List<ProtectionRuleSampleStackTraceElement> stackTrace = null;

            List<PathTraversalDetailsDTM> detailsList = GetPathTraversalDetailsList(trimmedPath, inputs);
            // we have a path traversal detected
            if (detailsList.Count > 0)
            {
                // The stack trace is generated only after at least one input matched, so ordinary
                // file opens do not pay for it.
                stackTrace = stackTrace ?? this.stackTraceProvider.GenerateProtectStackTrace();

                // Check if excluded before we start doing anything
                if (exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stackTrace))
                {
                    return;
                }

                // One sample per matching input, each sharing the same stack trace and blocking
                // flag.
                for (int i = 0; i < detailsList.Count; i++)
                {
                    PathTraversalDetailsDTM details = detailsList[i];

                    RecordSample(current, details, stackTrace, block);

                    // Duplicate into agent log at debug level.
                    Logging.LogDebug(() => String.Format("Path Traversal injection detected. Path: {0}, Input: {1}. Vector: {2}.", details.Path, details.Input.Type, details.Input.GetVector()));
                }

                // The throw comes only after all samples are recorded, so each matching input is
                // reported before the file open is stopped.
                if (block)
                {
                    throw new AttackBlockedException("Path traversal detected");
                }
            }
		}
		
		/// <summary>
		/// Matches by case-insensitive substring: if a trimmed vector is "..\secret.txt" and the
		/// path is "C:\app\..\Secret.txt", the input matches. Null entries are skipped, and each
		/// matching input has Effective set to true as a side effect.
		/// </summary>
		private static List<PathTraversalDetailsDTM> GetPathTraversalDetailsList(String matchedFilePath, List<UserInputDTM> inputs)
		{
			if (inputs == null || inputs.Count <= 0)
			{
				return EmptyPathTraversalList;
			}

			List<PathTraversalDetailsDTM> detailsList = new List<PathTraversalDetailsDTM>();
			for (int i = 0; i < inputs.Count; i++)
			{
				UserInputDTM input = inputs[i];
				if (input == null)
				{
					continue;
				}

				String vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());
				if (matchedFilePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) < 0)
				{
					continue;
				}

				input.Effective = true;
				PathTraversalDetailsDTM details = new PathTraversalDetailsDTM
				{
					Path = matchedFilePath,
					Input = input
				};
				detailsList.Add(details);		
			}

			return detailsList;
		}

		/// <summary>
		/// The sample timestamp comes from the input's own time. A non-blocking mode is reported as
		/// EXPLOITED and a blocking mode as BLOCKED_BY_RULE.
		/// </summary>
		private void RecordSample(RequestContext requestContext, PathTraversalDetailsDTM details, List<ProtectionRuleSampleStackTraceElement> stackTrace, Boolean block)
		{
			ProtectRuleSampleDTM protectRuleSampleDTM = new ProtectRuleSampleDTM();
			protectRuleSampleDTM.Details = new JRaw((object)JsonUtil.SerializeObject(details));
			protectRuleSampleDTM.Blocked = block;
			protectRuleSampleDTM.Stack = stackTrace;
			protectRuleSampleDTM.Input = details.Input;
			protectRuleSampleDTM.Timestamp = new ProtectRuleSampleTimestamp(details.Input.Time);
			ProtectRuleSampleDTM protectRuleSampleDTM1 = protectRuleSampleDTM;
			RuleAttackResult ruleAttackResult = !block ? RuleAttackResult.EXPLOITED : RuleAttackResult.BLOCKED_BY_RULE;
			RuleAttackResult evaluationResult = ruleAttackResult;
			this.sampleRecorder.RecordSample(requestContext, RuleId, protectRuleSampleDTM1, evaluationResult, true);
		}
	}
}
