/*
 * Flags file opens and command executions in two cases: the path carries a known exploit marker,
 * or the resolved path names a sensitive system location while custom code is on the stack. Both
 * entry points share IsDangerousFilePath. On a hit, they record a sample through ReportAttack and
 * throw AttackBlockedException when the rule is in blocking mode. OnFileOpened builds its own
 * stack trace, while OnCommandExecuted uses the one it is given. The constructor leaves the rule
 * Off, so nothing is checked until Configure sets a mode.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
	public class PathTraversalSemanticFileSecurityBypassProtectRule : IConfigurableProtectRule
	{
		private const string RuleId = "path-traversal-semantic-file-security-bypass";

		public string Id => RuleId;
		public ProtectionMode Mode { get; private set; }

		/// <summary>
		/// Markers are compared case-insensitively through string.IndexOf; "\0" catches any embedded
		/// NUL.
		/// </summary>
		private static readonly string[] KnownAttackMarkers = { "::$DATA", "::$Index", "\0" };
		/// <summary>
		/// Matched as case-insensitive substrings anywhere in the resolved path, so a path
		/// containing "ETC/PASSWD" matches the "etc/passwd" entry.
		/// </summary>
		private static readonly string[] SensitivePaths =
		{
			"/proc/self",
			"etc/passwd",
			"etc/shadow",
			"etc/hosts",
			"etc/groups",
			"etc/gshadow",
			"ntuser.dat",
			"\\Windows\\win.ini",
			"\\windows\\system32\\",
			"\\windows\\repair\\",
		};

		/// <summary>
		/// Handed to CodeOriginUtil, which decides from these names whether a stack holds custom
		/// code for the sensitive-path check.
		/// </summary>
		private static readonly string[] TrustedClassNames = { "System.", "Microsoft.", "Telrario", "Newtonsoft.Json." };


		private readonly IRequestContext _requestContext;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly CodeOriginUtil _codeOriginUtil;

		public PathTraversalSemanticFileSecurityBypassProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator)
		{
			_requestContext = requestContext;
			_sampleRecorder = sampleRecorder;
			_stackTraceProvider = stackTraceProvider;
			_ruleModeEvaluator = ruleModeEvaluator;
			_codeOriginUtil = new CodeOriginUtil(TrustedClassNames);
			Mode = ProtectionMode.Off;
		}

		public void Configure(IConfiguration config, AppCreationSettings appSettings)
		{

			Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.path-traversal-semantic-file-security-bypass.mode", Id);
		}

		public void OnFileOpened(string filePath, string trimmedPath)
		{
			// Only the trimmed path is checked; the untrimmed filePath is what gets reported.
			if (Mode == ProtectionMode.Off || string.IsNullOrWhiteSpace(trimmedPath))
				return;

			// The trace is built before any check because the sensitive-path test needs it, so
			// every non-blank open in an active mode costs a stack trace.
			var stack = _stackTraceProvider.GenerateProtectStackTrace();
			if (IsDangerousFilePath(trimmedPath, stack))
			{
				bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
				var attackDetails = new PathTraversalDetailsDTM()
				{
					Path = filePath,
				};
				ReportAttack(_requestContext.Current, attackDetails, stack, shouldBlock);
				Logging.LogDebug(() => $"Path Traversal File Security Bypass detected. Path: {filePath}.");

				if (shouldBlock)
				{
					// Thrown only after the sample is recorded, so a blocked attempt is still
					// reported.
					throw new AttackBlockedException("Dangerous file path opening detected.");
				}
			}
		}

		public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
		{
			// A command with blank arguments is never evaluated, even if the file name itself
			// looks dangerous.
			if (Mode == ProtectionMode.Off || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(arguments))
				return;

			Logging.LogVerbose(() => $"{nameof(PathTraversalSemanticFileSecurityBypassProtectRule)}.{nameof(OnCommandExecuted)}: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

			// A separating space is added only when the arguments lack a leading one, so "cmd" and
			// "/c type x" become "cmd /c type x". The combined string is only reported; the check
			// looks at the arguments alone.
			var space = !arguments.StartsWith(" ", StringComparison.Ordinal) ? " " : string.Empty;
			var fullCommand = fileName + space + arguments;
			if (IsDangerousFilePath(arguments, stack))
			{
				bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
				var attackDetails = new PathTraversalDetailsDTM()
				{
					Path = fullCommand,
				};
				ReportAttack(_requestContext.Current, attackDetails, stack, shouldBlock);
				Logging.LogDebug(() => $"Path Traversal File Security Bypass detected. Path: {fullCommand}.");

				if (shouldBlock)
				{
					throw new AttackBlockedException("Dangerous file path opening detected.");
				}
			}
		}

		private bool IsDangerousFilePath(string path, List<ProtectionRuleSampleStackTraceElement> stack)
		{
			// The marker check runs first and needs no stack, so a matching path is flagged
			// whatever code opened it.
			if (ContainsKnownAttackSignatures(path))
			{
				Logging.LogDebug("Blocking access to file being accessed with exploit marker in it: " + path);
				return true;
			}

			if (IsCustomCodeAccessingSensitivePath(path, stack))
			{
				Logging.LogDebug("Blocking access to system file being accessed by custom code: " + path);
				return true;
			}

			return false;
		}

		private bool IsCustomCodeAccessingSensitivePath(string path, List<ProtectionRuleSampleStackTraceElement> stack)
		{
			// Both conditions must hold, so a sensitive path reached with no custom code on the
			// stack is allowed.
			return IsSensitivePath(path) && _codeOriginUtil.DoesStackContainCustomCode(stack);
		}

		private static bool IsSensitivePath(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return false;

			string expandedPath = PathUtil.ResolveCurrentAndParentComponents(path, Path.DirectorySeparatorChar);
			for (int i = 0; i < SensitivePaths.Length; i++)
			{
				var sensitivePath = SensitivePaths[i];
				if (expandedPath.IndexOf(sensitivePath, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		private static bool ContainsKnownAttackSignatures(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return false;

			for (var i = 0; i < KnownAttackMarkers.Length; i++)
			{
				// Case-insensitive, so "report.txt::$data" matches the "::$DATA" marker.
				if (path.IndexOf(KnownAttackMarkers[i], StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Reports a protect rule sample denoting the injection that was found
		/// </summary>
		/// <param name="context"></param>
		/// <param name="attackDetails"></param>
		/// <param name="stack"></param>
		/// <param name="shouldBlock"></param>
		void ReportAttack(RequestContext context, PathTraversalDetailsDTM attackDetails, List<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
		{
			// No user input is attached here, so the sample is stamped with the current UTC time
			// rather than an input's time.
			var sample = new ProtectRuleSampleDTM
			{
				Details = new JRaw(JsonUtil.SerializeObject(attackDetails)),
				Blocked = shouldBlock,
				Stack = stack,
				Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow)
			};

			// As in the input-tracing rule, a non-blocking hit here is recorded as Exploited.
			RuleAttackResult result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
			_sampleRecorder.RecordSample(context, RuleId, sample, result, true);
		}
	}
}
