/*
 * Detects file opens and process launches whose path points at system files or carries stream or
 * null-byte markers, and reports or blocks them for the current request. Configure must run first:
 * until then Mode is OFF and both handlers return at once, and it also chooses between the local
 * checks and an AgentLib analyzer. OnFileOpened and OnCommandExecuted share one flow. They skip
 * blank input or OFF mode, skip when an exclusion matches, run the chosen analysis, then record a
 * sample through ReportAttack and throw AttackBlockedException when the mode blocks. The local
 * checks flag marker hits for any caller, but flag sensitive paths only when custom code is on the
 * stack.
 */
namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    using DalteNo.Configurations;
    using DalteNo.TeamServerMessages.Details;
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages.AppCreate;
    using DalteNo.TeamServerMessages.ApplicationActivity;
    using LanlaTra.Product.Handlers;
    using LanlaTra.Product.Protect.AgentLib;
    using LanlaTra.Product.Shared;
    using LanlaTra.Utilities;
    using Newtonsoft.Json.Linq;
    using NLog;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Implements rule for detecting System File access attempts.
    /// </summary>
    public class PathTraversalSemanticFileSecurityBypassProtectRule : IPathTraversalSemanticFileSecurityBypassProtectRule, IConfigurableProtectRule
    {
        /// Logger instance for ths rule
        private static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(PathTraversalSemanticFileSecurityBypassProtectRule));
        /// <summary>
        /// Any of these substrings marks the path as dangerous whatever code opened it. The match
        /// is ordinal and ignores case, so "::$data" in lower case matches here too.
        /// </summary>
        private static readonly string[] KnownAttackMarkers = new[] { "::$DATA", "::$Index", "\0" };
        /// <summary>
        /// Substrings searched for in the resolved path, ordinal and ignoring case. The etc entries
        /// have no leading slash, so "../../etc/passwd" and "/srv/etc/passwd" both match. The
        /// Windows entries are written with backslashes and match only where the resolved path has
        /// them.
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
        /// Name prefixes handed to CodeOriginUtil, which uses them when deciding whether a stack
        /// holds custom code.
        /// </summary>
        private static readonly string[] TrustedClassNames = new string[] {
            "System.",  // Includes System consumed Binary Serialization
            "Microsoft.",
            "Telrario",
            "Newtonsoft.Json."
        };
        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        /// <summary>
        /// Set by Configure through the factory and read only while _useAgentLib is true.
        /// </summary>
        private IProtectAgentLib _protectAgentLib;
        /// <summary>
        /// Cleared again when the factory cannot create AgentLib, so a failed creation falls back
        /// to the local checks instead of calling an analyzer that was never created.
        /// </summary>
        private bool _useAgentLib;
        private readonly CodeOriginUtil _codeOriginUtil;

        /// <inheritdoc/>
        public string Id => "path-traversal-semantic-file-security-bypass";

        /// <inheritdoc/>
        public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

        /// <summary>
        /// Initializes a new instance of the <see cref="PathTraversalSemanticFileSecurityBypassProtectRule"/> class.
        /// </summary>
        /// <param name="config">Agent configuration instance.</param>
        /// <param name="threadDataContainer">Thread data container instance.</param>
        /// <param name="sampleRecorder">Protect sample recorder instance.</param>
        /// <param name="ruleExclusionManager">Rule exclusion manager instance.</param>
        /// <param name="stackTraceProvider">Stack trace provider instance.</param>
        /// <param name="ruleModeEvaluator">Protection rule mode evaluator.</param>
        /// <param name="protectDataSanitizer">Protect data sanitizer.</param>
        /// <param name="protectAgentLibWrapperFactory">Protect AgentLib wrapper factory</param>
        public PathTraversalSemanticFileSecurityBypassProtectRule(IConfiguration config,
                                                                  IThreadDataContainer threadDataContainer,
                                                                  IProtectSampleRecorder sampleRecorder,
                                                                  IRuleExclusionManager ruleExclusionManager,
                                                                  IStackTraceProvider stackTraceProvider,
                                                                  IProtectRuleModeEvaluator ruleModeEvaluator,
                                                                  IProtectDataSanitizer protectDataSanitizer,
                                                                  IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            // Built once per rule from the fixed trusted prefixes and shared by the local and
            // AgentLib paths.
            _codeOriginUtil = new CodeOriginUtil(TrustedClassNames);
        }

        /// <inheritdoc/>
        public void Configure()
        {
            // Until this runs, Mode keeps its OFF default, so both handlers return before doing
            // any work.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal-semantic-file-security-bypass.mode", Id);

            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            if (_useAgentLib)
            {
                Logger.Trace("Path Traversal Semantic File Security Bypass analysis configured to use AgentLib.");
                if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Warn("Failed to create AgentLib. Path Traversal Semantic File Security Bypass analysis will use agent analysis.");
                    _useAgentLib = false;
                }
            }
        }

        /// <inheritdoc />
        public void OnFileOpened(string filePath, string trimmedPath)
        {
            // trimmedPath, not filePath, decides whether there is anything to check. The stack
            // trace is generated only after this test, so OFF mode costs nothing beyond it.
            if (string.IsNullOrWhiteSpace(trimmedPath) || Mode == ProtectionMode.OFF)
            {
                return;
            }
            Logger.Trace(() => $"OnFileOpened: {Id} evaluating file path '{filePath}', trimmed path '{trimmedPath}'");
            var threadData = _threadDataContainer.ThreadData;
            // Generated once and reused for the exclusion check, the analysis and the recorded
            // sample.
            var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
            // Check for exclusions
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stackTrace))
            {
                return;  // Rule is excluded for this stacktrace and attack value, skip further analysis.
            }
            if (!_useAgentLib)
            {
                // Local analysis looks at the trimmed path, while the report, the log and the
                // sample use the full filePath.
                if (!IsDangerousFilePath(trimmedPath, stackTrace))
                {
                    return;
                }
            }
            else
            {
                // AgentLib receives the custom-code verdict as a flag instead of inspecting the
                // stack itself.
                bool isTipped = _codeOriginUtil.DoesStackContainCustomCode(stackTrace);
                bool isDangerous = _protectAgentLib.DoesFilePathBypassSecurity(trimmedPath, isTipped);
                Logger.Trace($"Path '{trimmedPath}' via AgentLib. Result: {isDangerous}");
                if (!isDangerous)
                {
                    return;
                }
            }
            // Reporting happens before the throw, so blocked attempts are still recorded as
            // samples.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            var attackDetails = new PathTraversalDetailsDTM(filePath);
            ReportAttack(ProtectInfo.Create(_threadDataContainer.ThreadData), attackDetails, filePath, stackTrace, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Path: {Common.Logs.Log.Mask(filePath)}.");
            if (shouldBlock)
            {
                throw new AttackBlockedException("Dangerous file path opening detected by " + Id + ".");
            }
        }

        /// <inheritdoc />
        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Both parts must be non-blank, so a command with no arguments is never checked.
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(arguments) || Mode == ProtectionMode.OFF)
            {
                return;
            }
            var threadData = _threadDataContainer.ThreadData;
            // Check for exclusions
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;  // Rule is excluded for this stacktrace and attack value, skip further analysis.
            }
            Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");
            // Avoids a doubled space: "cmd" with "/c type x" gives "cmd /c type x", and "cmd" with
            // " /c type x" gives the same string.
            var separator = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
            var fullCommand = fileName + separator + arguments;
            if (!_useAgentLib)
            {
                // The local checks see only the arguments, so the executable name cannot trigger
                // them. AgentLib below is given the whole joined command line instead.
                if (!IsDangerousFilePath(arguments, stack))
                {
                    return;
                }
            }
            else
            {
                bool isTipped = _codeOriginUtil.DoesStackContainCustomCode(stack);
                bool isDangerous = _protectAgentLib.DoesFilePathBypassSecurity(fullCommand, isTipped);
                Logger.Trace($"Cmd '{fullCommand}' via AgentLib. Result: {isDangerous}");
                if (!isDangerous)
                {
                    return;
                }
            }
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            // The joined command line is what gets reported, stored as the sample input and masked
            // in the log.
            var attackDetails = new PathTraversalDetailsDTM(fullCommand);
            ReportAttack(ProtectInfo.Create(_threadDataContainer.ThreadData), attackDetails, fullCommand, stack, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Command: {Common.Logs.Log.Mask(fullCommand)}.");
            if (shouldBlock)
            {
                throw new AttackBlockedException("Dangerous file path opening detected by " + Id + ".");
            }
        }

        private bool IsDangerousFilePath(string path, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Markers are tested first and flag the path for any caller without looking at the
            // stack. Sensitive paths also need custom code on the stack.
            if (ContainsKnownAttackSignatures(path))
            {
                Logger.Debug($"Blocking access to file being accessed with exploit marker in it: {path}");
                return true;
            }
            if (IsCustomCodeAccessingSensitivePath(path, stack))
            {
                Logger.Debug($"Blocking access to system file being accessed by custom code: {path}");
                return true;
            }
            return false;
        }

        private bool IsCustomCodeAccessingSensitivePath(string path, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The path test runs first, so the stack is only inspected for sensitive paths.
            return IsSensitivePath(path) && _codeOriginUtil.DoesStackContainCustomCode(stack);
        }

        private static bool IsSensitivePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            // Matching is done on the output of ResolveCurrentAndParentComponents with the
            // platform separator, not on the raw path.
            string cleanPath = PathUtil.ResolveCurrentAndParentComponents(path, System.IO.Path.DirectorySeparatorChar);
            for (var i = 0; i < SensitivePaths.Length; i++)
            {
                // One hit is enough. Because this is a substring test, longer names match too, so
                // "/etc/hosts.allow" hits "etc/hosts".
                if (cleanPath.IndexOf(SensitivePaths[i], StringComparison.OrdinalIgnoreCase) >= 0)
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
            for (var i = 0; i < KnownAttackMarkers.Length; i++)
            {
                // This is an ordinal search ignoring case, so the embedded "\0" entry matches a
                // literal null character inside the path.
                if (path.IndexOf(KnownAttackMarkers[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void ReportAttack(ProtectInfo protectInfo, PathTraversalDetailsDTM attackDetails, string commandOrPath, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            // Effective is true only in monitoring mode, where no exception is thrown and the call
            // goes on.
            var userInput = new UserInputDTM()
            {
                Type = UserInputType.UNKNOWN,
                Value = commandOrPath,
                Applicable = true,
                ConfirmedAttack = true,
                Effective = !shouldBlock
            };
            var protectSample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow)
            };
            // Blocked attacks are reported as BLOCKED and monitored ones as EXPLOITED. Both are
            // marked ConfirmedAttack.
            var attackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;

            _sampleRecorder.RecordSample(protectInfo, Id, protectSample, attackResult, recordTrace: true);
        }
    }
}
