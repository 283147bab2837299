/*
 * Detects OS commands whose text comes straight from request input and, depending on the rule's
 * mode, either records them as exploited or records them and then blocks them. When a command
 * runs, OnCommandExecuted joins its file name and arguments and hands the result to
 * FindInjections. FindInjections strips whitespace from the command and from each input, then
 * compares them against parameter names and values, header values, and the inputs the protect
 * context holds for this rule. EvaluateInput marks values longer than two characters as worth
 * watching until the context holds more than the item cap for this rule. Configure must run first,
 * because Mode stays OFF until it does.
 */
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model.Http;
using LanlaTra.Product.Shared.Exclusions;
using NLog;
using NLog.Fluent;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
	public class CmdInjectionCommandBackdoorsProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, ICmdInjectionProtectRule
	{
		#region Protected Members

		private static readonly ILogger Logger = NLogManager.CreateLogger("CmdInjectionCommandBackdoorsProtectRule");

		#endregion

		public string Id => "cmd-injection-command-backdoors";

		private static readonly InputEvaluation _worthWatchingEvaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);

		public int DefiniteAttackThreshold { get; }
		public int WorthWatchingThreshold { get; }

		public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly LanlaTra.Product.Shared.Exclusions.IExclusionManager _exclusionManager;
		private readonly IRuleExclusionManager _ruleExclusionManager;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;

		public CmdInjectionCommandBackdoorsProtectRule(
			IThreadDataContainer threadDataContainer,
			IProtectSampleRecorder sampleRecorder,
			LanlaTra.Product.Shared.Exclusions.IExclusionManager exclusionManager,
			IRuleExclusionManager ruleExclusionManager,
			IProtectRuleModeEvaluator ruleModeEvaluator,
			IProtectDataSanitizer protectDataSanitizer)
		{
			_threadDataContainer = threadDataContainer;
			_sampleRecorder = sampleRecorder;
			_exclusionManager = exclusionManager;
			_ruleExclusionManager = ruleExclusionManager;
			_ruleModeEvaluator = ruleModeEvaluator;
			_protectDataSanitizer = protectDataSanitizer;
		}

		public void Configure()
		{
			// Until this runs, Mode keeps its OFF default, so OnCommandExecuted returns at once
			// for every command.
			Mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection-command-backdoors.mode", Id);
		}

		public void ConfigureSearchers(DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings searcherSettings)
		{
		}

		public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
		{
			switch (Mode)
			{
				// per AgentLib semantics, a mode of "OFF" means just stop processing this - return nothing
				case ProtectionMode.OFF:
					return;
			}

			// A command is evaluated when at least one of the two parts is non-empty.
			if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
			{
				return;
			}

			var threadData = _threadDataContainer.ThreadData;

			// Without a protect context there is nothing to build ProtectInfo from, so the command
			// is not evaluated.
			if (threadData.ProtectContext == null)
			{
				return;
			}

			if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
			{
				return;
			}

			Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

			// The joined text is what goes into the report's details. Matching itself uses the
			// whitespace-stripped form.
			string fullCommand = fileName;
			if (!string.IsNullOrEmpty(arguments))
			{
				// A separating space is added only when the arguments do not already begin with
				// one. For example, "sh" and "-c whoami" become "sh -c whoami" rather than "sh-c
				// whoami".
				fullCommand += (arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ") + arguments;
			}

			bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

			var sampleReport = FindInjections(fullCommand, ProtectInfo.Create(threadData), stack, shouldBlock, _protectDataSanitizer);
			if (sampleReport == null)
			{
				return;
			}

			// Any match is recorded, not only blocked ones; without blocking, the attack is
			// reported as exploited.
			var attackResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

			_sampleRecorder.RecordSample(ProtectInfo.Create(threadData), Id, sampleReport, attackResult, true);

			if (shouldBlock)
			{
				// This is thrown only after the sample has been recorded, so blocked attacks still
				// appear in the samples.
				throw new AttackBlockedException($"Command injection backdoor detected by {Id}");
			}
		}

		/// <summary>
		/// Returns an <see cref="ProtectRuleSampleDTM"/> describing a system command that was
		/// taken from user input.
		///
		/// This method only returns non-null if input matches the command with some stipulations:
		/// 1) the command starts with user input
		/// 2) otherwise the command is chained and ends with user input
		/// </summary>
		public ProtectRuleSampleDTM FindInjections(string fullCommand, ProtectInfo protectInfo, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
			bool shouldBlock, IProtectDataSanitizer protectDataSanitizer)
		{
			// Example: "sh -c whoami" becomes "sh-cwhoami". An input of "whoami" fails the prefix
			// test but passes the suffix test because the command is chained.
			string normalizedCommand = NormalizeCommand(fullCommand);

			// A command made only of whitespace normalizes to empty and is never reported.
			if (string.IsNullOrEmpty(normalizedCommand))
			{
				return null;
			}

			bool commandIsChained = IsCommandChained(normalizedCommand);

			// The enumeration is lazy and this loop returns on the first match, so later sources
			// are not visited. Earlier sources win when more than one would match.
			foreach (var inputSource in EnumerateBackdoorSources(protectInfo))
			{
				var normalizedValue = NormalizeCommand(inputSource.Value);
				if (string.IsNullOrEmpty(normalizedValue))
				{
					continue;
				}
				// Despite the variable's name, this is a case-insensitive prefix test: an input of
				// "cat~/" matches "cat~/.ssh/x".
				var commandExactlyMatchesInput = normalizedCommand.StartsWith(normalizedValue, StringComparison.OrdinalIgnoreCase);
				// The suffix test applies only to commands that start with a shell or interpreter
				// invocation. This keeps an input that merely ends an ordinary command's arguments
				// from counting as a match.
				var commandContainsInputAtEnd = commandIsChained && normalizedCommand.EndsWith(normalizedValue, StringComparison.OrdinalIgnoreCase);
				var commandMatchesInput = commandExactlyMatchesInput || commandContainsInputAtEnd;

				if (commandMatchesInput)
				{
					// These flags are set on the same input object that BuildReport stores in the
					// sample. Effective is false when the command is about to be blocked.
					inputSource.Applicable = true;
					inputSource.ConfirmedAttack = true;
					inputSource.Effective = !shouldBlock;
					inputSource.Time = DateTime.UtcNow;
					return BuildReport(fullCommand, inputSource, shouldBlock, stack, protectDataSanitizer);
				}
			}

			return null;
		}

		public bool AppliesToInputType(UserInputType inputType)
		{
			switch (inputType)
			{
				case UserInputType.JSON_VALUE:
					return true;
				case UserInputType.JSON_ARRAYED_VALUE:
				case UserInputType.MULTIPART_CONTENT_TYPE:
					return false;
				case UserInputType.PARAMETER_VALUE:
				case UserInputType.MULTIPART_VALUE:
				case UserInputType.MULTIPART_FIELD_NAME:
				case UserInputType.COOKIE_VALUE:
				case UserInputType.XML_VALUE:
				case UserInputType.DWR_VALUE:
					return true;
				case UserInputType.MULTIPART_NAME:
					return false;
				default:
					return false;
			}
		}

		public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
		{
			var protectContext = _threadDataContainer.ThreadData.ProtectContext;
			if (protectContext == null)
			{
				return null;
			}

			if (value == null)
			{
				return null;
			}

			// Values of three characters or more are watched only while the context holds at most
			// the cap of inputs for this rule. Shorter values could never pass the backdoor
			// comparison anyway.
			if (value.Length > 2 && protectContext.GetInputs(Id).Count <= _maxBodyItemsToAnalyze)
			{
				return _worthWatchingEvaluation;
			}

			return null;
		}

		/// <summary>
		/// Stop risking high CPU consumption and processing extremely large body
		/// uploads and building up large Lists with Reverse().
		/// </summary>
		private const int _maxBodyItemsToAnalyze = 200;

		/// <summary>
		/// Lazily enumerates the params, headers and route data found in the HTTP request handled by the given <see cref="ProtectInfo"/>.
		/// </summary>
		private IEnumerable<UserInputDTM> EnumerateBackdoorSources(ProtectInfo protectInfo)
		{
			var requestData = protectInfo.RequestData;

			// The exclusion flag is read once, so the per-parameter lookup below runs only when
			// some parameter exclusion exists.
			bool parameterExclusions = _exclusionManager.HasParameterExclusions(ExclusionMode.Protect);

			foreach (var parameter in requestData?.Parameters ?? Enumerable.Empty<KeyValuePair<string, List<string>>>())
			{
				// An exclusion on a parameter's key suppresses both its name and all of its
				// values.
				if (!parameterExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, Id, requestData?.Uri, ExclusionInputType.PARAMETER, parameter.Key, out var parameterExclusionName))
				{
					// Parameter names are also candidate sources. Like values, they must be longer
					// than two characters; "ls" is skipped, "pwd" is kept.
					if (parameter.Key.Length > 2)
					{
						yield return new UserInputDTM
						{
							Name = parameter.Key,
							Value = parameter.Key,
							Type = UserInputType.PARAMETER_NAME
						};
					}

					foreach (var value in parameter.Value)
					{
						if (value.Length > 2)
						{
							yield return new UserInputDTM
							{
								Name = parameter.Key,
								Value = value,
								Type = UserInputType.PARAMETER_VALUE
							};
						}
					}
				}
				else
				{
					Logger.Trace(() => $"EnumerateBackdoorSources: Ignoring parameter for {Id} on {requestData?.Uri} due to Input exclusion named '{parameterExclusionName}'");
				}
			}
			bool headerExclusions = _exclusionManager.HasHeaderExclusions(ExclusionMode.Protect);

			foreach (var header in requestData?.Headers ?? Enumerable.Empty<KeyValuePair<string, List<string>>>())
			{
				foreach (var value in header.Value)
				{
					if (value.Length > 2)
					{
						// For headers, the exclusion is checked per value and only after the
						// length filter. Header names are never yielded.
						if (!headerExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, Id, requestData?.Uri, ExclusionInputType.HEADER, header.Key, out var headerExclusionName))
						{
							yield return new UserInputDTM
							{
								Name = header.Key,
								Value = value,
								Type = UserInputType.HEADER
							};
						}
						else
						{
							Logger.Trace(() => $"EnumerateBackdoorSources: Ignoring header for {Id} on {requestData?.Uri} due to Input exclusion named '{headerExclusionName}'");
						}
					}
				}
			}

			// These are the inputs accumulated in the context under this rule's Id, yielded after
			// the parameters and headers.
			var pathParams = protectInfo.ProtectContext?.GetInputs(Id);
			if (pathParams != null)
			{
				foreach (var pathParam in pathParams)
				{
					yield return pathParam;
				}
			}
		}

		private static ProtectRuleSampleDTM BuildReport(
			string fullCommand,
			UserInputDTM inputSource,
			bool shouldBlock,
			IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
			IProtectDataSanitizer protectDataSanitizer)
		{
			// The search uses the raw command and the raw input. If the input's whitespace differs
			// from the command's, the search fails and StartIndex falls back to 0. For "sh -c
			// whoami" and "whoami", StartIndex is 6 and EndIndex is 12.
			var inputIndex = fullCommand.IndexOf(inputSource.Value, StringComparison.OrdinalIgnoreCase);
			var details = new CmdInjectionDetailsDTM(fullCommand)
			{
				StartIndex = inputIndex >= 0 ? inputIndex : 0,
				EndIndex = fullCommand.Length,
				Input = inputSource
			};

			// The details are sanitized before serialization and embedded as raw JSON, so they are
			// not serialized a second time.
			var jsonRaw = new JRaw(JsonUtil.SerializeObject(protectDataSanitizer.SanitizeDetails(details)));

			return new ProtectRuleSampleDTM
			{
				Details = jsonRaw,
				Blocked = shouldBlock,
				Stack = stack,
				Input = inputSource,
				Timestamp = new ProtectRuleSampleTimestamp(inputSource.Time),
			};
		}

		/// <summary>
		/// Returns a version of the given command string stripped of its whitespace
		/// to reduce the probability of false negatives.
		///
		/// For example, this method turns:
		///
		///	"cat ~/.ssh/*.pem | awk '{print $0}' /tmp/unpackage/~/fixit"
		///
		/// into:
		///
		/// "cat~/.ssh/*.pem|awk'{print$0}'/tmp/unpackage/~/fixit"
		/// </summary>
		private static string NormalizeCommand(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return s;
			}

			var normalized = new StringBuilder(s.Length);

			for (int i = 0; i < s.Length; i++)
			{
				var c = s[i];

				if (char.IsWhiteSpace(c) == false)
				{
					normalized.Append(c);
				}
			}

			// When no whitespace was removed, the original string is returned, which avoids
			// allocating a copy.
			return normalized.Length == s.Length
				? s
				: normalized.ToString();
		}

		private static bool IsCommandChained(string normalizedCommand)
		{
			// Lowercasing makes the prefix checks case-insensitive. The prefixes have no spaces
			// because the input is already normalized: "cmd.exe /C dir" arrives as "cmd.exe/Cdir"
			// and matches "cmd.exe/c".
			var command = normalizedCommand.ToLowerInvariant();

			return command.StartsWith("/bin/sh-c")
				|| command.StartsWith("/bin/bash-c")
				|| command.StartsWith("sh-c")
				|| command.StartsWith("bash-c")
				|| command.StartsWith("powershell-c")
				|| command.StartsWith("powershell.exe-c")
				|| command.StartsWith("pwsh-c")
				|| command.StartsWith("pwsh.exe-c")
				|| command.StartsWith("cmd.exe/c")
				|| command.StartsWith("cmd/c");
		}
	}
}
