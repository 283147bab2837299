/*
 * Detects command backdoors by comparing each command launched during a request with that
 * request's parameters, headers and tracked body inputs. EvaluateInput marks body values as worth
 * watching so the protect context collects them, and OnCommandExecuted later reads them back
 * through EnumerateBackdoorSources. Configure must run to set Mode; until then Mode is OFF and
 * OnCommandExecuted returns at once. A match is recorded as a sample, and in blocking mode
 * AttackBlockedException is thrown after recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model.Http;
using LanlaTra.Product.Shared.Exclusions;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection {
	/// <summary>
	/// Command backdoors can include  program execution and command execution.
	/// </summary>
	public class CmdInjectionCommandBackdoorsProtectRule : IInputTracingProtectRule, IConfigurableProtectRule {
		private static readonly ILogger Logger = NLogManager.CreateLogger("CmdInjectionCommandBackdoorsProtectRule");
		/// <summary>
		/// Cap on collected body inputs: once GetInputs(Id).Count exceeds 200, EvaluateInput
		/// returns null and no further values are tracked.
		/// </summary>
		private const int _maxBodyItemsToAnalyze = 200;
		/// <summary>
		/// One shared evaluation instance, returned for every value that qualifies.
		/// </summary>
		private static readonly InputEvaluation _worthWatchingEvaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
		private readonly IRequestContext _requestContext;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IExclusionManager _exclusionManager;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;

		public string Id { get { return "cmd-injection-command-backdoors"; } }
		public int DefiniteAttackThreshold { get; }
		public int WorthWatchingThreshold { get; }
		public ProtectionMode Mode { get; private set; }

		public CmdInjectionCommandBackdoorsProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IProtectRuleModeEvaluator ruleModeEvaluator,
			IProtectDataSanitizer protectDataSanitizer) {
			_requestContext = requestContext;
			_sampleRecorder = sampleRecorder;
			_exclusionManager = exclusionManager;
			_ruleModeEvaluator = ruleModeEvaluator;
			_protectDataSanitizer = protectDataSanitizer;
			Mode = ProtectionMode.OFF; // off by default
		}

		public void Configure() {
			Mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection-command-backdoors.mode", Id);
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings) {
			//  NOOP
		}

		public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack) {
			if (Mode == ProtectionMode.OFF) {
				return;
			}

			// Skips only when both parts are empty; a file name alone or arguments alone are still
			// checked.
			if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments)) {
				return;
			}

			var requestContext = _requestContext.Current;
			// Without a current request or protect context there are no inputs to compare against.
			if (requestContext?.ProtectContext == null) {
				return;
			}

			// The stack is only checked against code exclusions when any exist.
			if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect)) {
				if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack, out var exclusionName)) {
					Logger.Trace(() => "OnCommandExecuted: Not inspecting " + Id + " rule due to Code exclusion named '" + exclusionName + "'");
					return;
				}
			}

			if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, Id, requestContext.Uri, out var urlExclusionName)) {
				Logger.Trace(() => "OnCommandExecuted: Not inspecting request listening " + Id + " rule for " + requestContext.Uri + " due to URL exclusion named '" + urlExclusionName + "'");
				return;
			}

			Logger.Trace(() => "OnCommandExecuted: " + Id + " evaluating cmd '" + fileName + "' with arguments '" + arguments + "'");
			// The separator only shapes the reported command, because matching strips all
			// whitespace. For example, "ping" and "-c 1" give "ping -c 1", while " -c 1" gives no
			// added space.
			var fullCommand = fileName;
			if (!string.IsNullOrEmpty(arguments)) {
				var separator = arguments.StartsWith(" ", StringComparison.Ordinal) ? "" : " ";
				fullCommand += separator + arguments;
			}

			// Read once so the recorded sample, the attack result and the exception all agree.
			var shouldBlock = this.IsInBlockingMode();
			ProtectRuleSampleDTM sample = FindInjections(fullCommand, requestContext, stack, shouldBlock, _protectDataSanitizer);
			if (sample == null) {
				return;
			}

			var attackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.LOGGED;
			_sampleRecorder.RecordSample(requestContext, Id, sample, attackResult, true);

			if (shouldBlock) {
				throw new AttackBlockedException("Command injection backdoor detected by " + Id);
			}
		}

		public static ProtectRuleSampleDTM FindInjections(string fullCommand, RequestData requestData,
			IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock,
			IProtectDataSanitizer protectDataSanitizer)
		{
			string normalizedCommand = NormalizeCommand(fullCommand);

			if (string.IsNullOrEmpty(normalizedCommand))
			{
                return null;
			}

			// Chained commands may only match on a prefix, so an input that matches only the tail
			// of "sh -c ..." is not reported.
			var isCommandChained = IsCommandChained(normalizedCommand);
			foreach (var origInput in EnumerateBackdoorSources(requestData))
            {
				var normalizedInput = NormalizeCommand(origInput.Value);
				if (string.IsNullOrEmpty(normalizedInput))
				{
					continue;
				}
                // Compared after whitespace removal and ignoring case. For example, command
                // "/usr/bin/whoami" with input "whoami" fails the prefix test but matches as a
                // suffix because the command is not chained.
                var isExactMatch = normalizedCommand.StartsWith(normalizedInput, StringComparison.OrdinalIgnoreCase);
                var isPossibleSuffix = !isCommandChained && normalizedCommand.EndsWith(normalizedInput, StringComparison.OrdinalIgnoreCase);
                var isMatch = isExactMatch || isPossibleSuffix;

                if (isMatch)
				{
					// The first matching source wins. Its flags are set before the report is
					// built, and Effective is true only when not blocking.
					origInput.Applicable = true;
					origInput.Effective = !shouldBlock;
					origInput.ConfirmedAttack = true;
					origInput.Time = System.DateTime.UtcNow;
					return BuildReport(fullCommand, origInput, shouldBlock, stack, protectDataSanitizer);
                }
            }

			return null;
		}

        /// <summary>
        /// Parameters and headers are read directly in EnumerateBackdoorSources; these body and
        /// cookie input types reach the rule through EvaluateInput.
        /// </summary>
        public bool AppliesToInputType(UserInputType inputType) {
			switch (inputType) {
				case UserInputType.JSON_VALUE:
				case UserInputType.MULTIPART_VALUE:
				case UserInputType.MULTIPART_FIELD_NAME:
				case UserInputType.COOKIE_VALUE:
				case UserInputType.XML_VALUE:
				case UserInputType.DWR_VALUE:
					return true;
				default:
					return false;
			}
		}

		public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits) {

			var requestData = _requestContext.Current;
			ProtectContext protectContext = requestData?.ProtectContext;

			if (protectContext == null) {
				return null;
			}

			// Only values of three or more characters are tracked, matching the length filter used
			// for parameters and headers.
			if (value.Length > 2) {
				if (protectContext.GetInputs(Id).Count > _maxBodyItemsToAnalyze) {
					return null;
				}
				return _worthWatchingEvaluation;
			}

			return null;
		}

		private static ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM inputSource, bool shouldBlock,
			IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, IProtectDataSanitizer protectDataSanitizer) {
			// Searches the raw command, not the normalized one. If the input matched only after
			// whitespace was stripped, idx is -1 and StartIndex falls back to 0. EndIndex always
			// spans to the end.
			var idx = fullCommand.IndexOf(inputSource.Value, StringComparison.OrdinalIgnoreCase);
			CmdInjectionDetailsDTM details = new CmdInjectionDetailsDTM(fullCommand) {
				StartIndex = idx >= 0 ? idx : 0,
				EndIndex = fullCommand.Length,
				Input = inputSource
			};
			// Details are sanitized before serialization, so the JSON in the sample holds only the
			// sanitized form.
			var sanitizedInjectionDetails = protectDataSanitizer.SanitizeDetails(details);

			return new ProtectRuleSampleDTM {
				Details = new JRaw(JsonUtil.SerializeObject(sanitizedInjectionDetails)),
				Blocked = shouldBlock,
				Stack = stack,
				Input = inputSource,
				Timestamp = new ProtectRuleSampleTimestamp(inputSource.Time)
			};
		}

		/// <summary>
		/// Yields parameter names, then parameter values, then header values, then tracked body
		/// inputs. FindInjections stops at the first match, so this order decides which source gets
		/// reported. Header names are never yielded, and any name or value of two characters or
		/// fewer is skipped.
		/// </summary>
		private static IEnumerable<UserInputDTM> EnumerateBackdoorSources(RequestData requestData)
		{
			foreach (var pair in requestData.Parameters)
			{
				if (pair.Key.Length > 2)
				{
					yield return new UserInputDTM
					{
						Name = pair.Key,
						Value = pair.Key,
						Type = UserInputType.PARAMETER_NAME
					};
				}

				foreach (var val in pair.Value)
				{
					if (val.Length > 2)
					{
						yield return new UserInputDTM
						{
							Name = pair.Key,
							Value = val,
							Type = UserInputType.PARAMETER_VALUE
						};
					}
				}
			}

			foreach (var pair in requestData.Headers)
			{
				foreach (var val in pair.Value)
				{
					if (val.Length > 2)
					{
						yield return new UserInputDTM
						{
							Name = pair.Key,
							Value = val,
							Type = UserInputType.HEADER
						};
					}
				}
			}

			// The literal equals Id; this static method cannot read the instance property. It
			// fetches the inputs collected through EvaluateInput.
			var trackedInputs = requestData.ProtectContext?.GetInputs("cmd-injection-command-backdoors");
			if (trackedInputs != null)
			{
				foreach (var tainted in trackedInputs) {
					yield return tainted;
				}
			}
		}


		/// <summary>
		/// Normalizes the full command string to allow for comparisons to the user input.
		/// </summary>
		private static string NormalizeCommand(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				// Null or empty input is returned unchanged, and callers treat it as nothing to
				// compare.
				return s;
			}

			var sb = new StringBuilder(s.Length);
			for (var i = 0; i < s.Length; ++i)
			{
				var c = s[i];

				/**
				 * Input commands can contain spaces, but exec commands always separate
				 * arguments. Ergo, this means spaces can be stripped from both the full
				 * command and the user input as long as it isn't at the end of the command
				 * This is relatively permissive, but makes compares much more foolproof.
				 */
				if (char.IsWhiteSpace(c))
				{
					continue;
				}

				sb.Append(c);
			}

			// When no whitespace was removed, the original string is returned without allocating a
			// new one.
			if (sb.Length == s.Length)
			{
				return s;
			}

			return sb.ToString();
		}
		
		/**
		 * Strings like "ls; cat /tmp/stuff" could disguise themselves as just "ls"
		 */
		private static bool IsCommandChained(string normalizedCommand)
		{
			// Works on the whitespace-stripped command, so "/bin/sh -c 'ls'" arrives as
			// "/bin/sh-c'ls'" and matches the "/bin/sh-c" prefix. That is why the prefixes contain
			// no spaces.
			var lowerNormalizedCmd = normalizedCommand.ToLowerInvariant();
			string[] powershellHacks = {"powershell-c", "powershell.exe-c", "pwsh-c", "pwsh.exe-c"}; 
			
			return lowerNormalizedCmd.StartsWith("/bin/sh-c") || 
			       lowerNormalizedCmd.StartsWith("/bin/bash-c") ||
			       lowerNormalizedCmd.StartsWith("sh-c") || 
			       lowerNormalizedCmd.StartsWith("bash-c") ||
			       powershellHacks.Any(lowerNormalizedCmd.StartsWith) ||
			       lowerNormalizedCmd.StartsWith("cmd.exe/c") || 
			       lowerNormalizedCmd.StartsWith("cmd/c");
		}
	}
}
