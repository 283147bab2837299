using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
	/// <summary>
	/// Input-tracing half of path traversal: EvaluateInput marks suspicious request inputs, and
	/// OnFileOpened reports or blocks only when one of those inputs shows up inside a path actually
	/// being opened.
	/// </summary>
	public class PathTraversalInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
	{
		public string Id => "path-traversal";
		public ProtectionMode Mode { get; private set; }
		/// <summary>
		/// A match counts as a definite attack only when the total score reaches 3 and a
		/// high-confidence signature matched; any score from 1 up counts as worth watching.
		/// </summary>
		public int DefiniteAttackThreshold => 3;
		public int WorthWatchingThreshold => 1;

		private readonly IRequestContext _requestContext;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly Exclusions.IExclusionManager _exclusionManager;
		private readonly SignatureEvaluator _evaluator;
		private readonly SignatureEvaluator _uriEvaluator;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

		public PathTraversalInputTracingProtectRule(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, Exclusions.IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
		{
			_requestContext = requestContext;
			_sampleRecorder = sampleRecorder;
			_exclusionManager = exclusionManager;
			_stackTraceProvider = stackTraceProvider;

			_evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
			// Built the same way as _evaluator, but ConfigureSearchers later trims it down to a
			// few patterns for URI input.
			_uriEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
			_ruleModeEvaluator = ruleModeEvaluator;
			Mode = ProtectionMode.Off;
		}

		/// <summary>
		/// Configures the protection mode of this rule
		/// </summary>
		/// <param name="config">instance of <see cref="IConfiguration" /></param>
		/// <param name="appSettings">instance of <see cref="AppCreationSettings" /></param>
		public void Configure(IConfiguration config, AppCreationSettings appSettings)
		{

			// A monitoring mode can still be raised to ForceBlock below when protect.enable_rep is
			// on.
			Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.path-traversal.mode", Id);

			//If the rep option is turned on and the rule is in monitor, then turn on REP
			bool enableRep = config.GetBoolValue("protect.enable_rep");
			if (enableRep && Mode == ProtectionMode.Monitoring)
			{
				Mode = ProtectionMode.ForceBlock;
			}
		}

		/// <summary>
		/// Configures the searchers in the <see cref="SignatureEvaluator" /> instances
		/// </summary>
		/// <param name="searcherSettings"></param>
		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			_evaluator.Configure(searcherSettings);
			_uriEvaluator.Configure(searcherSettings);

			// After the shared configuration, the URI evaluator keeps only the patterns with these
			// ids; _evaluator keeps the full set.
			var specificEvaluators = new List<string> { "12", "3000" };
			_uriEvaluator.RemoveAllPatternsExcept(specificEvaluators);
		}

		/// <summary>
		/// This is intended to pick up HTTP params, cookies, query params and body params
		/// </summary>
		/// <param name="inputType"></param>
		/// <returns></returns>
		public bool AppliesToInputType(UserInputType inputType)
		{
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

		private static readonly List<PathTraversalDetailsDTM> EmptyMatches = new List<PathTraversalDetailsDTM>();

		public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
		{
			if (Mode == ProtectionMode.Off)
				return null;

			// Filter out possible password fields as their values are usually too complex.
			if ((value.Length < 8) || ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
				return null;

			// Names containing "pass" or "pwd" are skipped. The match is case-sensitive, so
			// "Password" does not match "pass".
			if (LooksLikePasswordField(inputName))
				return null;

			string trimmedPath = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(value);
			InputEvaluation evaluation = null;
			// Only URI input goes through the trimmed-down evaluator.
			var evaluationResult = inputType == UserInputType.URI ? _uriEvaluator.Evaluate(trimmedPath) : _evaluator.Evaluate(trimmedPath);
			if (evaluationResult != null)
			{
				var threatScore = evaluationResult.TotalScore;
				// A high score without a high-confidence signature drops to WORTH_WATCHING. For
				// example, a score of 4 from low-confidence matches only is watched, not treated
				// as an attack.
				if (threatScore >= DefiniteAttackThreshold && evaluationResult.MatchedHighConfidenceSignature)
				{
					evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
					ProtectHelper.AddFiltersFromResult(evaluation, evaluationResult);
				}
				else if (threatScore >= WorthWatchingThreshold)
				{
					evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
					ProtectHelper.AddFiltersFromResult(evaluation, evaluationResult);
				}
			}

			if (evaluation != null)
				return evaluation;

			// If it looks traversy and contains a NUL byte, that is a signal of interest
			if (value.IndexOf('\0') != -1)
			{
				return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
			}

			return null;
		}

		private static bool LooksLikePasswordField(string inputName)
		{
			if (string.IsNullOrEmpty(inputName))
				return false;
			return inputName.Contains("pass") || inputName.Contains("pwd");
		}

		/// <summary>
		/// Reports an attack if we find an exact match between our file path and a user's input
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="trimmedPath">This is different than the expanded file path because it has been stripped of nulls and whitespace</param>
		public void OnFileOpened(string filePath, string trimmedPath)
		{
			if (Mode == ProtectionMode.Off)
				return;


			// An empty path cannot contain any input, so it returns before the request context is
			// read.
			if (string.IsNullOrEmpty(filePath))
				return;

			var context = _requestContext.Current;
			if (context.ProtectContext == null)
			{
				Logging.LogWarning($"PathTraversalRule: No RASP context found during file opening - {filePath}");
				return;
			}

			List<UserInputDTM> inputs = context.ProtectContext.GetInputs(Id);
			// Only inputs saved earlier under this rule's Id are compared, so nothing that
			// EvaluateInput ignored can trigger here.
			if (inputs == null || inputs.Count == 0)
			{
				Logging.LogVerbose(() => $"PathTraversalRule: No rules worth watching were found during file opening - {filePath}");
				return;
			}

			// Path traversal can only be blocked in methods that have throw signature
			bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

			// Generate stack trace if needed
			List<ProtectionRuleSampleStackTraceElement> stack = null;

			List<PathTraversalDetailsDTM> injections = FindInjections(trimmedPath, inputs);
			if (injections.Count > 0)
			{
				// we suspended, stack dump is needed
				stack = stack ?? _stackTraceProvider.GenerateProtectStackTrace();

				// A code exclusion that matches the stack suppresses every injection found for
				// this file open, so none are reported or blocked.
				if (_exclusionManager.HasCodeExclusions(Exclusions.ExclusionMode.Protect) &&
					_exclusionManager.IsCodeExclusion(Exclusions.ExclusionMode.Protect, Id, stack)
				)
					return;

				// We found an expanded match to a user input
				for (int i = 0; i < injections.Count; ++i)
				{
					PathTraversalDetailsDTM injection = injections[i];
					ReportInjection(context, injection, stack, shouldBlock);
					Logging.LogDebug(() => $"Path Traversal injection detected. Path: {injection.Path}, Input: {injection.Input.Type}. Vector: {injection.Input.GetVector()}.");
				}

				// Every injection is reported first, and only then is the single blocking
				// exception thrown.
				if (shouldBlock)
					throw new AttackBlockedException("Path traversal detected");
			}
		}
		/// <summary>
		/// Case-insensitive substring test of each trimmed input against the path, e.g. input
		/// "../secret" matches path "C:\app\../secret.txt". An input that trims to empty matches
		/// any path.
		/// </summary>
		static List<PathTraversalDetailsDTM> FindInjections(string filePath, List<UserInputDTM> inputs)
		{
			if (inputs == null || inputs.Count == 0)
				return EmptyMatches;

			List<PathTraversalDetailsDTM> results = new List<PathTraversalDetailsDTM>();
			for (int i = 0; i < inputs.Count; ++i)
			{
				UserInputDTM input = inputs[i];
				if (input == null)
					continue;

				string expandedPath = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

				var subStringMatch = filePath.IndexOf(expandedPath, StringComparison.OrdinalIgnoreCase) >= 0;
				if (subStringMatch)
				{
					// Marks the input itself as effective, on the shared object, before it is
					// reported.
					input.Effective = true;
					var details = new PathTraversalDetailsDTM
					{
						Path = filePath,
						Input = input
					};
					results.Add(details);
				}
			}
			return results;
		}

		/// <summary>
		/// Reports a protect rule sample denoting the injection that was found
		/// </summary>
		/// <param name="context"></param>
		/// <param name="injection"></param>
		/// <param name="stack"></param>
		/// <param name="shouldBlock"></param>
		void ReportInjection(RequestContext context, PathTraversalDetailsDTM injection, List<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
		{
			var sample = new ProtectRuleSampleDTM
			{
				Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(injection)),
				Blocked = shouldBlock,
				Stack = stack,
				Input = injection.Input,
				Timestamp = new ProtectRuleSampleTimestamp(injection.Input.Time)
			};

			// When not blocking, a match between input and opened path is recorded as Exploited,
			// not as Suspicious.
			RuleAttackResult result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
			_sampleRecorder.RecordSample(context, Id, sample, result, true);
		}
	}
}
