using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
	public class CmdInjectionSemanticDangerousPathsProtectRule
		: ICmdInjectionProtectRule, IConfigurableProtectRule
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("CmdInjectionSemanticDangerousPathsProtectRule");

		private static readonly Regex RepeatedForwardSlashRegex =
			new Regex("//*", RegexOptions.Compiled);

		private static readonly Regex SuperfluousCurrentDirectoryRegex =
			new Regex(@"/\./(\./)*", RegexOptions.Compiled);

		private static readonly string[] DangerousPaths =
		{
			"/etc/passwd",
			"/etc/shadow",
			"/etc/hosts"
		};

		private readonly IConfiguration _config;
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IRuleExclusionManager _ruleExclusionManager;
		private readonly IHttpUtility _httpUtility;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;
		private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
		private IProtectAgentLib _protectAgentLib;
		private bool _useAgentLib;

		public string Id => "cmd-injection-semantic-dangerous-paths";
		public ProtectionMode Mode { get; private set; }

		public CmdInjectionSemanticDangerousPathsProtectRule(
			IConfiguration config, IThreadDataContainer threadDataContainer,
			IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager,
			IHttpUtility httpUtility,
			IProtectRuleModeEvaluator ruleModeEvaluator, IProtectDataSanitizer protectDataSanitizer,
			IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
		{
			_config = config;
			_threadDataContainer = threadDataContainer;
			_sampleRecorder = sampleRecorder;
			_ruleExclusionManager = ruleExclusionManager;
			_httpUtility = httpUtility;
			_ruleModeEvaluator = ruleModeEvaluator;
			_protectDataSanitizer = protectDataSanitizer;
			_protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
		}

		public void Configure()
		{
			var mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection-semantic-dangerous-paths.mode", Id);
			Mode = mode;

			var useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
			_useAgentLib = useAgentLib;
			// _useAgentLib is decided only here, so Configure must run before OnCommandExecuted.
			if (_useAgentLib) {
				Logger.Trace("Cmd Injection Semantic Dangerous Path analysis configured to use AgentLib.");

				// On failure, the rule falls back to the local ContainsDangerousPath scan and does
				// not disable itself.
				if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib)) {
					Logger.Warn("Failed to create AgentLib. Cmd Injection Semantic Dangerous Path analysis will use agent analysis.");
					_useAgentLib = false;
				}
			}
		}

		// Check command args and add a sample event if the rule is triggered.
		public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
		{
			if (Mode == ProtectionMode.OFF) {
				return;
			}

			// Nothing to scan when both parts are empty. A null fileName with non-empty arguments
			// still goes on, and concatenation treats it as empty.
			if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments)) {
				return;
			}

			var data = _threadDataContainer.ThreadData;
			if (!_ruleExclusionManager.IsExcluded(Id, data.Request, data.RequestActivity, stack)) {
				Logger.Trace(() => $"{nameof(OnCommandExecuted)}: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

				string fullCommand;
				// A single separating space is added only when arguments do not already start with
				// one, so the joined command has no doubled space.
				if (string.IsNullOrEmpty(arguments)) {
					fullCommand = fileName;
				} else if (arguments.StartsWith(" ", StringComparison.Ordinal)) {
					fullCommand = fileName + arguments;
				} else {
					fullCommand = fileName + " " + arguments;
				}

				var protectInfo = ProtectInfo.Create(data);
				CheckForDangerousPath(protectInfo, fullCommand, stack);
			}
		}

		private void CheckForDangerousPath(
			ProtectInfo protectInfo,
			string fullCommand, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
		{
			RuleAttackResult result;
			bool found;

			if (_useAgentLib) {
				found = _protectAgentLib.DoesCommandContainDangerousPath(fullCommand);
				Logger.Trace($"{nameof(OnCommandExecuted)}: Cmd '{fullCommand}' via AgentLib. Result: {found}");
			} else {
				found = ContainsDangerousPath(fullCommand);
			}

			if (!found) {
				return;
			}

			var shouldBlock = ProtectHelper.IsInBlockingMode(this);

			// Input matching uses the whole joined command, not the matched path alone.
			if (!ProtectHelper.TryFindMatchingInput(
				_httpUtility, protectInfo.RequestData, fullCommand,
				out var input))
			{
				// No matching input. We still report it with untracked input source.
				input = new UserInputDTM {
					Type = UserInputType.UNKNOWN,
					Name = string.Empty,
					Value = fullCommand
				};
			}

			// Every reported hit is marked as a confirmed attack. It counts as effective only when
			// the command is allowed to run.
			input.Applicable = true;
			input.ConfirmedAttack = true;
			input.Effective = !shouldBlock;
			input.Time = DateTime.UtcNow;

			var report = BuildReport(fullCommand, input, shouldBlock, stack);
			result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
			// The sample is recorded before the exception is thrown, so blocked attempts are
			// reported too.
			_sampleRecorder.RecordSample(protectInfo, Id, report, result, true);

			if (shouldBlock) {
				// Throwing stops the command from running; the caller must let this exception
				// propagate.
				throw new AttackBlockedException($"Command injection dangerous path detected by {Id}");
			}
		}

		private ProtectRuleSampleDTM BuildReport(
			string fullCommand,
			UserInputDTM input, bool shouldBlock, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
		{
			// The reported span always covers the whole command, from 0 to its length, because the
			// scan cannot tell which characters formed the path.
			var cmdDetails = new CmdInjectionDetailsDTM(fullCommand) {
				StartIndex = 0,
				EndIndex = fullCommand.Length,
				Input = input
			};

			var details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(cmdDetails)));

			return new ProtectRuleSampleDTM {
				Details = details,
				Blocked = shouldBlock,
				Stack = stack,
				Input = input,
				Timestamp = new ProtectRuleSampleTimestamp(input.Time)
			};
		}

		/// <summary>
		/// Returns true when the command, after environment expansions are dropped and quotes,
		/// backslashes and repeated slashes are stripped, names one of DangerousPaths. It also
		/// returns true for any brace expansion that contains a ':'. Null or empty input gives
		/// false.
		/// </summary>
		public static bool ContainsDangerousPath(string command)
		{
			if (string.IsNullOrEmpty(command)) {
				return false;
			}

			// Scan the whole command for a dangerous path possibility. This means we may scan
			// javac command args from the following "real" command:
			//
			// javac -g -nowarn -cp /tmp/classes:/tmp/classes/webapp.jar
			//
			// We also remove backslashes, single quotes and double quotes, since we have come
			// across cases where commands like `cmd /C echo 'c':\windows\system32\eula.txt`
			// are used to hide a path.
			//
			// ArgScanMode is a state machine where:
			//
			// - Normal is the normal state. We switch to Expansion when we detect an
			//   environment variable ($), and to BraceExpansion when we detect (${).
			//
			// - Expansion is when we are expanding a normal environment variable. This ends
			//   when all of its comprising characters are consumed.
			//
			// - BraceExpansion is when we are consuming the inner characters of an expansion that
			//   uses curly braces. This ends at the first closing curly brace. Inside these,
			//   designators (:) necessarily means we are in some kind of variable modifier expansion,
			//   which we immediately bail on, returning true.
			var argBuilder = new StringBuilder();
			var mode = ArgScanMode.Normal;
			for (var i = 0; i < command.Length; i++) {
				var c = command[i];
				// next is null on the last character, so a trailing '$' or "${" never starts an
				// expansion and is kept as literal text.
				var next = (i == command.Length - 1) ? (char?) null : command[i + 1];

				switch (mode) {
				case ArgScanMode.Normal:
					if (IsExpansionStart(c, next)) {
						mode = ArgScanMode.Expansion;
					} else if (IsBraceExpansionStart(c, next)) {
						mode = ArgScanMode.BraceExpansion;

						// Consume the brace on the next loop.
						i += 1;
					} else {
						argBuilder.Append(c);
					}

					break;

				case ArgScanMode.Expansion:
					// "$A$B" drops both names: the second '$' is skipped here, and since B is a
					// name character, the scan stays in Expansion and discards it.
					if (IsExpansionStart(c, next)) {
						// Explicitly skip. We'll do this on the next pass for sure, but better
						// to do an explicit expansion skip for clarity.
						break;
					} else if (IsBraceExpansionStart(c, next)) {
						mode = ArgScanMode.BraceExpansion;

						// Consume the brace on the next loop.
						i += 1;
					} else if (!IsAllowedEnvVarChar(c)) {
						mode = ArgScanMode.Normal;
						argBuilder.Append(c);
					}

					break;

				// Nothing inside braces reaches argBuilder; an unclosed "${" swallows the rest of
				// the command, so a path after it is not seen.
				case ArgScanMode.BraceExpansion:
					// A ':' anywhere inside the braces reports a match even when no dangerous path
					// appears, e.g. "${HOME:-x}".
					if (c == ':') {
						return true;
					} else if (c == '}') {
						mode = ArgScanMode.Normal;
					}

					break;

				default:
					throw new InvalidOperationException();
				}
			}

			// Strip quoting and escape characters, then compress the path separators.
			var arg = argBuilder.ToString()
				.Replace("\\", "")
				.Replace("'", "")
				.Replace("\"", "");
			// Runs before the "/./" pass, so "//etc//./passwd" becomes "/etc/./passwd" and then
			// "/etc/passwd".
			arg = RepeatedForwardSlashRegex.Replace(arg, "/");
			// A single replacement collapses a run of "./" segments: "/etc/././passwd" becomes
			// "/etc/passwd". Parent segments ("..") are left as they are.
			arg = SuperfluousCurrentDirectoryRegex.Replace(arg, "/");

			// Now figure out whether the given command references one of the dangerous paths.
			for (var i = 0; i < DangerousPaths.Length; ++i) {
				// A substring match is enough, so "/etc/passwd" inside a longer path such as
				// "/etc/passwd.bak" also counts, in any letter case.
				if (arg.IndexOf(DangerousPaths[i], StringComparison.OrdinalIgnoreCase) >= 0) {
					return true;
				}
			}

			return false;
		}

		private static bool IsExpansionStart(char currentChar, char? nextChar)
			=> currentChar == '$' && IsAllowedEnvVarChar(nextChar);

		private static bool IsBraceExpansionStart(char currentChar, char? nextChar)
			=> currentChar == '$' && nextChar == '{';

		/// <summary>
		/// Only ASCII letters, digits and '_' count; a null character (past the end of the command)
		/// does not.
		/// </summary>
		private static bool IsAllowedEnvVarChar(char? nextChar)
			=> nextChar != null
			&& ((nextChar >= 'a' && nextChar <= 'z')
			|| (nextChar >= 'A' && nextChar <= 'Z')
			|| (nextChar >= '0' && nextChar <= '9')
			|| (nextChar == '_'));

		private enum ArgScanMode
		{
			Normal = 0,
			Expansion = 1,
			BraceExpansion = 2
		}
	}
}
