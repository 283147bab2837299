/*
 * Watches file opens and command executions for paths that look like file-security bypasses, then
 * reports and optionally blocks them. Configure reads the rule mode and an agent-library feature
 * flag. It has to run before the hooks, because Mode starts OFF and the agent library is only
 * created there. Each hook first exits when the rule is off, the input is blank or the request is
 * excluded. It then asks either the agent library or the local IsDangerousFilePath check. On a
 * hit, ReportAttack records a sample, and only after that does the hook throw
 * AttackBlockedException in blocking mode.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    /// <summary>
    /// Implements both the semantic bypass rule contract and IConfigurableProtectRule, so its
    /// behaviour depends on Configure having been called.
    /// </summary>
    public class PathTraversalSemanticFileSecurityBypassProtectRule : IPathTraversalSemanticFileSecurityBypassProtectRule, IConfigurableProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PathTraversalSemanticFileSecurityBypassProtectRule));

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        /// <summary>
        /// Stays null unless Configure runs with the feature flag on and the factory succeeds; it
        /// is only read while _useAgentLib is true.
        /// </summary>
        private IProtectAgentLib _protectAgentLib;

        /// <summary>
        /// False until Configure sets it, so by default both hooks use the local
        /// IsDangerousFilePath analysis.
        /// </summary>
        private bool _useAgentLib;
        /// <summary>
        /// Built from TrustedClassNames and used by both analysis paths to decide whether the
        /// current stack contains custom code.
        /// </summary>
        private readonly CodeOriginUtil _codeOriginUtil;

        /// <summary>
        /// Matched as substrings anywhere in the path, ignoring case; the last entry is the NUL
        /// character, so any path containing a NUL matches.
        /// </summary>
        private static readonly string[] KnownAttackMarkers = new[] { "::$DATA", "::$Index", "\0" };
        /// <summary>
        /// Matched as case-insensitive substrings of the resolved path, so "/var/ETC/PASSWD"
        /// matches "etc/passwd"; the backslash entries only match where the resolved path uses
        /// backslashes.
        /// </summary>
        private static readonly string[] SensitivePaths = new[]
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
            "\\windows\\repair\\"
        };

        /// <summary>
        /// Handed to CodeOriginUtil, which uses them when judging whether a stack holds custom
        /// code.
        /// </summary>
        private static readonly string[] TrustedClassNames = new[]
        {
            "System.",
            "Microsoft.",
            "Telrario",
            "Newtonsoft.Json."
        };

        public string Id => "path-traversal-semantic-file-security-bypass";
        public ProtectionMode Mode { get; private set; }

        public PathTraversalSemanticFileSecurityBypassProtectRule(
            IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectDataSanitizer protectDataSanitizer,
            IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory
            )
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _codeOriginUtil = new CodeOriginUtil(PathTraversalSemanticFileSecurityBypassProtectRule.TrustedClassNames);

            // Both hooks return immediately until Configure sets a real mode.
            Mode = ProtectionMode.OFF;
        }

        public void Configure()
        {
            // The mode comes from this configuration key through the rule mode evaluator, keyed by
            // the rule Id.
            ProtectionMode mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal-semantic-file-security-bypass.mode", this.Id);
            this.Mode = mode;

            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            if (_useAgentLib)
            {
                Logger.Trace("Path Traversal Semantic File Security Bypass analysis configured to use AgentLib.");

                // If the wrapper cannot be created, the flag is cleared so the hooks never
                // dereference a null _protectAgentLib.
                if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Warn("Failed to create AgentLib. Path Traversal Semantic File Security Bypass analysis will use agent analysis.");
                    _useAgentLib = false;
                }
            }
        }

        /// <summary>
        /// Called with both the original and a trimmed path; detection runs on trimmedPath, while
        /// reports and logs use filePath.
        /// </summary>
        public void OnFileOpened(string filePath, string trimmedPath)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(trimmedPath))
            {
                return;
            }

            Logger.Trace(() => $"OnFileOpened: {Id} evaluating file path '{filePath}', trimmed path '{trimmedPath}'");

            IThreadData threadData = _threadDataContainer.ThreadData;
            // The stack is generated only after the cheap mode and blank checks, and it is shared
            // by the exclusion check, the analysis and the recorded sample.
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();

            if (_ruleExclusionManager.IsExcluded(this.Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            // If Agent Lib is in use, we will offload the semantic analysis to the Agent Lib.
            if (_useAgentLib)
            {
                // The second argument tells the agent library whether custom code is on the stack,
                // so it can combine the path with code origin.
                bool agentLibraryResult = _protectAgentLib.DoesFilePathBypassSecurity(
                    trimmedPath,
                    _codeOriginUtil.DoesStackContainCustomCode(stack));

                Logger.Trace($"Path '{trimmedPath}' via AgentLib. Result: {agentLibraryResult}");
                if (!agentLibraryResult)
                {
                    return;
                }
            }
            else
            {
                if (!IsDangerousFilePath(trimmedPath, stack))
                {
                    return;
                }
            }

            // Decided once here so the reported sample and the thrown exception agree on whether
            // this event was blocked.
            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

            PathTraversalDetailsDTM attackDetails = new(filePath);

            // Reporting happens before the throw, so a blocked attack is still recorded.
            ReportAttack(ProtectInfo.Create(_threadDataContainer.ThreadData), attackDetails, filePath, stack, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Path: {Log.Mask(filePath)}.");

            if (shouldBlock)
            {
                throw new AttackBlockedException($"Dangerous file path opening detected by {Id}.");
            }
        }

        /// <summary>
        /// Unlike OnFileOpened, the caller supplies the stack, so no stack trace is generated here.
        /// </summary>
        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            // Both the executable name and the arguments must be non-blank, so a command run with
            // no arguments is never analyzed.
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(arguments))
            {
                return;
            }

            IThreadData threadData = _threadDataContainer.ThreadData;
            if (_ruleExclusionManager.IsExcluded(this.Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // Separate the arguments from the file name unless they already start with a space
            string c = (!arguments.StartsWith(" ", StringComparison.Ordinal)) ? " " : string.Empty;
            // For example, "cmd.exe" with "/c type x" gives "cmd.exe /c type x", and with " /c" it
            // gives "cmd.exe /c" without a doubled space.
            string fullCommand = fileName + c + arguments;

            // If Agent Lib is in use, we will offload the semantic analysis to the Agent Lib.
            if (_useAgentLib)
            {
                // The agent library sees the full command line, whereas the local check below sees
                // only the arguments.
                bool agentLibraryResult = _protectAgentLib.DoesFilePathBypassSecurity(
                    fullCommand,
                    _codeOriginUtil.DoesStackContainCustomCode(stack));
                
                Logger.Trace($"Cmd '{fullCommand}' via AgentLib. Result: {agentLibraryResult}");
                if (!agentLibraryResult)
                {
                    return;
                }
            }
            else
            {
                // Only the arguments go through the local analysis, so a marker or sensitive path
                // in fileName alone does not trigger it.
                if (!IsDangerousFilePath(arguments, stack))
                {
                    return;
                }
            }

            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // The details and the recorded input both carry the joined command rather than the
            // separate parts.
            PathTraversalDetailsDTM attackDetails = new(fullCommand);

            ReportAttack(ProtectInfo.Create(_threadDataContainer.ThreadData), attackDetails, fullCommand, stack, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Command: {Log.Mask(fullCommand)}.");

            if (shouldBlock)
            {
                throw new AttackBlockedException($"Dangerous file path opening detected by {Id}.");
            }
        }

        /// <summary>
        /// Attack markers are checked first and flag the path regardless of who called; sensitive
        /// paths only count when custom code is on the stack.
        /// </summary>
        private bool IsDangerousFilePath(string path, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (ContainsKnownAttackSignatures(path))
            {
                Logger.Debug("Blocking access to file being accessed with exploit marker in it: " + path);
                return true;
            }

            if (IsCustomCodeAccessingSensitivePath(path, stack))
            {
                Logger.Debug("Blocking access to system file being accessed by custom code: " + path);
                return true;
            }

            return false;
        }

        private bool IsCustomCodeAccessingSensitivePath(string path, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The && short-circuits, so the stack is inspected only when the path already matches
            // a sensitive entry.
            return IsSensitivePath(path)
                && _codeOriginUtil.DoesStackContainCustomCode(stack);
        }

        private static bool IsSensitivePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // The substring search runs on the string returned by
            // ResolveCurrentAndParentComponents using the platform separator, not on the raw
            // input.
            string resolvedPath = PathUtil.ResolveCurrentAndParentComponents(path, Path.DirectorySeparatorChar);

            foreach (string sensitivePath in SensitivePaths)
            {
                // Any single hit is enough; for example "C:\Windows\win.ini" matches
                // "\Windows\win.ini" through the ordinal ignore-case search.
                if (resolvedPath.IndexOf(sensitivePath, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsKnownAttackSignatures(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Returns on the first marker found, so "a.txt::$DATA" matches the first entry without
            // checking the rest.
            for (int markerIndex = 0; markerIndex < KnownAttackMarkers.Length; markerIndex++)
            {
                // The search is ordinal and ignores case, so a marker matches in any casing.
                if (path.IndexOf(KnownAttackMarkers[markerIndex], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private void ReportAttack(ProtectInfo protectInfo, PathTraversalDetailsDTM attackDetails, string commandOrPath, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            // Effective is the inverse of shouldBlock, so a blocked attack is marked as not
            // effective and a monitored one as effective.
            UserInputDTM input = new()
            {
                Type = UserInputType.UNKNOWN,
                Value = commandOrPath,
                Applicable = true,
                ConfirmedAttack = true,
                Effective = !shouldBlock
            };

            // The sanitized details are serialized to JSON and wrapped in JRaw, so they are
            // embedded as raw JSON rather than as a quoted string.
            ProtectRuleSampleDTM sample = new()
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow)
            };

            // When not blocking, the attack is recorded as EXPLOITED rather than BLOCKED.
            RuleAttackResult result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
            // The sample is always recorded as valid and attributed to this rule's Id.
            _sampleRecorder.RecordSample(protectInfo, this.Id, sample, result, valid: true);
        }
    }
}
