/*
 * Detects path traversal in two phases. EvaluateInput scores each request input against signature
 * patterns, and either blocks at once in block-at-perimeter mode or marks the input as worth
 * watching. When a file is opened, OnFileOpened matches the rule's inputs held by the protect
 * context against the path, then reports them and, in blocking modes, throws. OnResolvedPath links
 * a resolved path back to the input that produced it, so monitoring can still match once the
 * vector text is gone. Mode and the path-resolution flag come from Configure, which ConfigChanged
 * reruns until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
	public class PathTraversalInputTracingProtectRule : IPathTraversalInputTracingProtectRule
	{
		/***************************************
		 * CONSTANTS
		 ***************************************/

		private const string _rulename = "path-traversal";

		// Internal logger needed due to abstraction layering
		private static readonly ILogger Logger = NLogManager.CreateLogger("PathTraversalInputTracingProtectRule");

		// Reusable default instance to minimize allocations. This MUST NOT be modified.
		private static readonly List<PathTraversalDetailsDTM> EmptyMatches = new List<PathTraversalDetailsDTM>();

		/***************************************
		 * MEMBERS
		 ***************************************/

		// Immutable
		private readonly IConfiguration _config;
		private readonly IRequestContext _requestContext;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IExclusionManager _exclusionManager;
		private readonly SignatureEvaluator _evaluator;
		/// <summary>
		/// Built by the same factory call as _evaluator but a separate instance, so
		/// ConfigureSearchers can narrow it to two pattern ids without affecting the general
		/// evaluator.
		/// </summary>
		private readonly SignatureEvaluator _uriEvaluator;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;
		private readonly ITelrarioDirectoryProvider _telrarioDirectoryProvider;

		// Mutable via config change and perhaps threads
		private bool _pathResolutionEnabled;

		/// <summary>
		/// Gets the rule Id
		/// </summary>
		public string Id { get; } = _rulename;

		/// <summary>
		/// Gets or sets our current mode.
		/// </summary>
		public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

		/// <summary>
		/// Gets the score required for an input to be classified as a "definite attack".
		/// </summary>
		public int DefiniteAttackThreshold => 3;

		/// <summary>
		/// Gets the score required for an input to be classified as "worth watching".
		/// </summary>
		public int WorthWatchingThreshold => 1;

		/******************************************
		 * CONSTRUCTORS
		 ******************************************/

		#region Constructor

		public PathTraversalInputTracingProtectRule
		(
			IConfiguration config,
			IRequestContext requestContext,
			IProtectSampleRecorder sampleRecorder,
			IExclusionManager exclusionManager,
			IStackTraceProvider stackTraceProvider,
			IProtectRuleModeEvaluator ruleModeEvaluator,
			IProtectFeaturesEvaluator featuresEvaluator,
			RegexFactory regexFactory,
			IProtectDataSanitizer protectDataSanitizer,
			ITelrarioDirectoryProvider telrarioDirectoryProvider
		)
		{
			_config = config;
			_requestContext = requestContext;
			_sampleRecorder = sampleRecorder;
			_exclusionManager = exclusionManager;
			_stackTraceProvider = stackTraceProvider;
			_ruleModeEvaluator = ruleModeEvaluator;
			_protectDataSanitizer = protectDataSanitizer;
			_telrarioDirectoryProvider = telrarioDirectoryProvider;

			// Two independent instances are required because the URI one is later pruned in place
			// by RemoveAllPatternsExcept.
			_evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
			_uriEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);

			// Configure is not called here, so Mode stays OFF and both EvaluateInput and
			// OnFileOpened do nothing until someone calls Configure or one of the watched keys
			// changes.
			_config.ConfigChanged += OnConfigChanged;
		}

		#endregion

		/*****************************************
		* CONFIGURATION
		*****************************************/

		#region Configuration

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// Only the two keys that Configure actually reads trigger a reload; other config
			// changes leave Mode and the resolution flag untouched.
			if (e.ChangedContainsAny(
				"agent.dotnet.enable_protect_path_resolution",
				"protect.rules.path-traversal.mode"))
			{
				Configure();
			}
		}

		public void Configure()
		{
			Mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal.mode", Id);
			_pathResolutionEnabled = _config.GetBoolValue("agent.dotnet.enable_protect_path_resolution");
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			_evaluator.Configure(searcherSettings, false);

			_uriEvaluator.Configure(searcherSettings, false);
			// Applied after the full load, so URI inputs are scored only against the patterns with
			// these two ids, while every other input type uses the full set.
			_uriEvaluator.RemoveAllPatternsExcept(new List<string>
			{
				"12", "3000"
			});
		}

		#endregion

		/*****************************************
		* EVALUATION
		*****************************************/

		#region Evaluation

		public bool AppliesToInputType(UserInputType inputType)
		{
			// Only the listed input types are evaluated; any other type returns false.
			switch (inputType)
			{
				case UserInputType.BODY:
				case UserInputType.COOKIE_NAME:
				case UserInputType.COOKIE_VALUE:
				case UserInputType.PARAMETER_NAME:
				case UserInputType.PARAMETER_VALUE:
				case UserInputType.URI:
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
			// Returning null means the input gets no evaluation result and is not tracked further
			// by this rule.
			if (Mode == ProtectionMode.OFF)
			{
				return null;
			}

			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			// Ignore overly-short paths
			if (value.Length < 3
			    || ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
			{
				// Values shorter than three characters, or carrying the AlphanumericOnly trait,
				// are skipped before any pattern scoring.
				return null;
			}

			// Don't check text input that appear to be passwords
			if (LooksLikePasswordField(inputName))
			{
				// Input names containing "pass" or "pwd" in any letter case, such as
				// "UserPassword", are skipped regardless of their value.
				return null;
			}

			// Sometimes user inputs are encapsulated in irrelevant artifacts. Trimming them is a
			// necessary step for getting the most accurate score.
			var cleaned = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(value);

			// Otherwise, we motor on.
			InputEvaluation result = null;
			// The cleaned value is scored, not the raw one; only URI inputs go to the narrowed
			// evaluator.
			var evalResults = inputType == UserInputType.URI ? _uriEvaluator.Evaluate(cleaned, false) : _evaluator.Evaluate(cleaned, false);
			if (evalResults != null)
			{
				var injection = evalResults.TotalScore;
				// Both conditions are needed for an attack. For example, a total score of 4
				// without a high-confidence signature falls through to the else branch and becomes
				// WORTH_WATCHING, because 4 is at least 1.
				if (evalResults.MatchedHighConfidenceSignature && injection >= DefiniteAttackThreshold)
				{
					result = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
					result.AddFiltersFromResult(evalResults);

					// If not in block at perimeter, simply return the result and move on
					if (Mode == ProtectionMode.BLOCK_AT_PERIMETER)
					{
						// At the perimeter no file has been opened yet, so the receipt is marked
						// as a confirmed attack but not effective, and it is reported with no path
						// details.
						var inputReceipt = new UserInputDTM
						{
							Type = inputType,
							Name = inputName,
							Value = cleaned,
							Filters = result.Filters.ToList(),
							ConfirmedAttack = true,
							Effective = false,
							Time = DateTime.UtcNow,
						};

						// Block the attack
						ReportInjection(_requestContext.Current, inputReceipt, null, _stackTraceProvider.GenerateProtectStackTrace(), true);
						// The throw means the caller never receives the MATCHED_ATTACK_SIGNATURE
						// result in this mode; in other modes that result is returned below.
						throw new AttackBlockedException("Path traversal detected by " + Id);
					}
				}
				else if (injection >= WorthWatchingThreshold)
				{
					result = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
					result.AddFiltersFromResult(evalResults);
				}
			}

			if (result != null)
			{
				return result;
			}

			// Reached only when scoring produced nothing. A NUL character anywhere in the raw
			// value still makes the input worth watching, with no filters attached.
			if (value.IndexOf('\0') != -1)
			{
				return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
			}

			return null;
		}

		private static readonly string[] _passwordFields = { "pass", "pwd" };
		private static bool LooksLikePasswordField(string inputName)
		{
			if (string.IsNullOrEmpty(inputName))
			{
				return false;
			}
			return inputName.ContainsAnyOf(_passwordFields, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// filePath is used only for the null check and log messages; the matching itself runs
		/// against trimmedPath.
		/// </summary>
		public void OnFileOpened(string filePath, string trimmedPath)
		{
			if (Mode == ProtectionMode.OFF)
			{
				return;
			}

			if (string.IsNullOrEmpty(filePath))
			{
				return;
			}

			var data = _requestContext.Current;
			if (data?.ProtectContext == null)
			{
				Logger.Warn("PathTraversalRule: No RASP context found during file opening - " + filePath);
				return;
			}

			var inputs = data.ProtectContext.GetInputs(Id);
			// With no inputs held for this rule there is nothing to match. The trace is suppressed
			// for paths under the agent's own log directory, using an ordinal-default,
			// case-sensitive prefix test.
			if (inputs.Count == 0)
			{
				// We don't want to track these because they are OUR directories
				if (!filePath.StartsWith(_telrarioDirectoryProvider.LogDirectory))
				{
					Logger.Trace(() => "PathTraversalRule: No rules worth watching were found during file opening - " + filePath);
				}
				return;
			}

			// Decided once, so every report and the final throw agree on whether this open is
			// blocked.
			var shouldBlock = ProtectHelper.IsInBlockingMode(this);

			var matches = FindInjections(trimmedPath, inputs, data.ProtectContext);
			if (matches.Count <= 0)
			{
				return;
			}

			var stack = _stackTraceProvider.GenerateProtectStackTrace();
			// A code exclusion matching the current stack suppresses every report for this open,
			// even when inputs matched.
			if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
			{
				if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, "path-traversal", stack))
				{
					return;
				}
			}

			// Each match is recorded as its own sample with the same stack. The exception is
			// thrown only after all of them are recorded.
			for (int i = 0; i < matches.Count; ++i)
			{
				var match = matches[i];
				ReportInjection(data, match.Input, match, stack, shouldBlock);
			}

			if (shouldBlock)
			{
				throw new AttackBlockedException("Path traversal detected by " + Id);
			}
		}

		/// <summary>
		/// Matching is a case-insensitive substring test. For example, the vector "../etc" matches
		/// the path "/app/../etc/passwd".
		/// </summary>
		private List<PathTraversalDetailsDTM> FindInjections(string filePath, List<UserInputDTM> inputs, ProtectContext protectContext)
		{
			if (inputs == null || inputs.Count == 0)
			{
				// Returns the shared static list; the caller only reads Count, so it is never
				// written to.
				return EmptyMatches;
			}

			var result = new List<PathTraversalDetailsDTM>();

			// Scan all the user inputs, seeking matches
			for (var i = 0; i < inputs.Count; ++i)
			{
				var input = inputs[i];
				if (input != null)
				{
					var vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

					// We have no length requirement, as literally any file path could be combined
					if (filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						// Marks the input object held in the protect context itself, so later
						// reports of that input also show it as effective.
						input.Effective = true;
						var injection = new PathTraversalDetailsDTM(filePath, input);
						result.Add(injection);
					}
				}
			}

			// Only run this when path resolution is enabled and we are monitoring
			if (_pathResolutionEnabled && Mode == ProtectionMode.MONITORING)
			{
				// If we've already got an existing resolution for this path, just use it
				if (protectContext.TryGetResolvedPath(filePath, out var input))
				{
					// The saved mapping from OnResolvedPath adds at most one extra match, and only
					// when path resolution is enabled and the rule is monitoring.
					input.Effective = true;
					var injection = new PathTraversalDetailsDTM(filePath, input);
					result.Add(injection);
				}
			}

			return result;
		}

		/// <summary>
		/// injection is null when called from the perimeter block in EvaluateInput, which leaves
		/// Details empty and logs a null path.
		/// </summary>
		private void ReportInjection(RequestData data, UserInputDTM input, PathTraversalDetailsDTM injection, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock = true)
		{
			Logger.Debug(
				"Path Traversal injection detected. Path: {0}, Input: {1}. Vector: {2}.  Should Block: {3}",
				injection?.Path,
				input.Type,
				input.GetVector(),
				shouldBlock);

			// Details are sanitized before serialization and embedded as raw JSON. The timestamp
			// comes from when the input was captured, not from when it was reported.
			var sample = new ProtectRuleSampleDTM
			{
				Details = injection != null ? new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))) : null,
				Blocked = shouldBlock,
				Stack = stack,
				Input = input,
				Timestamp = new ProtectRuleSampleTimestamp(input.Time),
			};

			// The attack result depends only on the blocking flag: BLOCK_AHEAD when blocking,
			// EXPLOIT_ATTEMPT otherwise.
			var attackResult = shouldBlock ? RuleAttackResult.BLOCK_AHEAD : RuleAttackResult.EXPLOIT_ATTEMPT;
			_sampleRecorder.RecordSample(data, _rulename, sample, attackResult, true);
		}

		/// <summary>
		/// Does not check Mode. For example, the vector "../secret" in "C:\app\..\secret\a.txt"
		/// resolves to "C:\secret\a.txt", which no longer contains the vector, so the resolved path
		/// is saved against that input for FindInjections to look up later.
		/// </summary>
		public void OnResolvedPath(string filePath, string resolvedPath)
		{
			if (!_pathResolutionEnabled)
			{
				return;
			}

			var data = _requestContext.Current;
			var protectContext = data?.ProtectContext;

			// Yes, this CAN be null, which occurs when outside a web context
			if (protectContext == null)
			{
				return;
			}

			var inputs = protectContext.GetInputs(Id);
			foreach (var input in inputs)
			{
				var vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

				// We have no length requirement, as literally any file path could be combined
				// No additional processing if the old path doesn't contain our vector
				if (filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) < 0)
				{
					continue;
				}

				Logger.Trace(() => "Path Traversal tracking path:'" + resolvedPath + "' resolved from vector:'" + vector + "'");
				// Every input whose vector appears in the original path is saved under the same
				// resolved-path key.
				protectContext.SaveResolvedPath(resolvedPath, input);
			}
		}

		#endregion

		#region IDisposable Support

		public void Dispose()
		{
			// Removing the handler stops config changes from reconfiguring this rule and releases
			// the config's reference to it.
			_config.ConfigChanged -= OnConfigChanged;
		}

		#endregion
	}
}
