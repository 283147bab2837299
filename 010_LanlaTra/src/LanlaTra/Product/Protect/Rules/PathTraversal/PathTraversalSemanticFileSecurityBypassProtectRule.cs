/*
 * Detects file opens and command executions that hit sensitive system paths or carry attack
 * markers, records each hit as a protect sample, and throws to stop the operation when the rule is
 * blocking. Configure must run first: the rule starts OFF, so both entry points return at once
 * until Configure sets Mode from policy and chooses between AgentLib and local analysis.
 * OnFileOpened and OnCommandExecuted follow the same flow. They skip on OFF or blank input, skip
 * on an exclusion match, ask AgentLib or IsDangerousFilePath, then call ReportAttack and throw
 * AttackBlockedException if blocking. Locally, a path is dangerous if it holds a marker, or if it
 * names a sensitive path while the stack contains custom code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    /// <summary>
    /// This class blocks certain attempts to access SYSTEM files from custom code
    /// </summary>
    public class PathTraversalSemanticFileSecurityBypassProtectRule : IPathTraversalSemanticFileSecurityBypassProtectRule, IConfigurableProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PathTraversalSemanticFileSecurityBypassProtectRule));

        /// <summary>
        /// Substrings that make a path dangerous no matter who is calling; IsDangerousFilePath
        /// checks these before it looks at the stack.
        /// </summary>
        private static readonly string[] KnownAttackMarkers = new[]
                                                              {
                                                                  "::$DATA", "::$Index", "\0"
                                                              };

        /// <summary>
        /// Fragments matched case-insensitively anywhere in the normalized path, so
        /// "/data/etc/passwd.bak" also matches "etc/passwd"; each entry is compared exactly as
        /// written, slashes included.
        /// </summary>
        private static readonly string[] SensitivePaths = new[]
                                                          {
                                                              "/proc/self", "etc/passwd", "etc/shadow", "etc/hosts", "etc/groups", "etc/gshadow", "ntuser.dat",
                                                              "\\Windows\\win.ini",
                                                              "\\windows\\system32\\",
                                                              "\\windows\\repair\\",
                                                          };

        /// <summary>
        /// Type-name prefixes passed to CodeOriginUtil, whose custom-code check on the stack is
        /// used by both the AgentLib and the local analysis.
        /// </summary>
        private static readonly string[] TrustedClassNames = new[]
                                                             {
                                                                 "System.", "Microsoft.", "Telrario", "Newtonsoft.Json.",
                                                             };

        private readonly DalteNo.Configurations.IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        private readonly CodeOriginUtil _codeOriginUtil;
        /// <summary>
        /// Assigned only by Configure; it is read only while _useAgentLib is true, and Configure
        /// leaves that flag true only after TryCreate succeeds.
        /// </summary>
        private IProtectAgentLib _protectAgentLib;
        private bool _useAgentLib;

        public string Id => "path-traversal-semantic-file-security-bypass";
        public ProtectionMode Mode { get; private set; }

        public PathTraversalSemanticFileSecurityBypassProtectRule(DalteNo.Configurations.IConfiguration config, IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder,
                                                                  IRuleExclusionManager ruleExclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
                                                                  IProtectDataSanitizer protectDataSanitizer, IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            _codeOriginUtil = new CodeOriginUtil(TrustedClassNames);
            // Until Configure runs, both entry points return immediately because of this OFF mode.
            Mode = ProtectionMode.OFF;
        }

        /// <summary>
        /// This method gets the policy configuration. That policy configuration changes whether
        /// this method blocks or not.
        /// </summary>
        public void Configure()
        {
            // The policy mode is looked up by config key and rule Id and replaces the OFF default;
            // calling Configure again re-reads it.
            var policyMode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal-semantic-file-security-bypass.mode", Id);
            Mode = policyMode;

            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");

            if (_useAgentLib)
            {
                Logger.Trace("Path Traversal Semantic File Security Bypass analysis configured to use AgentLib.");
                // If creation fails, the flag is cleared so later calls fall back to
                // IsDangerousFilePath rather than using a library that was never created.
                if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Warn("Failed to create AgentLib. Path Traversal Semantic File Security Bypass analysis will use agent analysis.");
                    _useAgentLib = false;
                }
            }
        }

        public void OnFileOpened(string filePath, string trimmedPath)
        {
            // These checks come before the stack trace is built, so a disabled rule or a blank
            // path costs nothing further.
            if (Mode == ProtectionMode.OFF || string.IsNullOrWhiteSpace(trimmedPath))
            {
                return;
            }

            Logger.Trace(() => $"OnFileOpened: {Id} evaluating file path '{filePath}', trimmed path '{trimmedPath}'");

            var threadData = _threadDataContainer.ThreadData;
            // The stack is built once and reused for the exclusion check, the custom-code check
            // and the recorded sample.
            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            // Exclusions are checked before any analysis, so an excluded request is never reported
            // or blocked.
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            if (_useAgentLib)
            {
                var doesStackContainCustomCode = _codeOriginUtil.DoesStackContainCustomCode(stack);
                // AgentLib receives the trimmed path and a custom-code flag computed up front,
                // while the local branch inspects the stack only when the path is sensitive.
                var bypassesSecurity = _protectAgentLib.DoesFilePathBypassSecurity(trimmedPath, doesStackContainCustomCode);
                Logger.Trace($"Path '{trimmedPath}' via AgentLib. Result: {bypassesSecurity}");

                if (!bypassesSecurity)
                {
                    return;
                }
            }
            else
            {
                // Analysis uses trimmedPath, but the report and log below use the full filePath.
                if (!IsDangerousFilePath(trimmedPath, stack))
                {
                    return;
                }
            }

            // The blocking decision is made only after a detection, and it drives both the sample
            // result and the throw.
            var isBlocking = ProtectHelper.IsInBlockingMode(this);
            
            var attackDetails = new PathTraversalDetailsDTM(filePath);

            // The attack is recorded before the throw, so a blocked attempt still produces a
            // sample.
            ReportAttack(ProtectInfo.Create(_threadDataContainer.ThreadData), attackDetails, filePath, stack, isBlocking);

            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Path: {Log.Mask(filePath)}.");

            if (isBlocking)
            {
                // The exception propagates to the caller that opened the file and stops the open.
                throw new AttackBlockedException($"Dangerous file path opening detected by {Id}.");
            }
        }

        /// <summary>
        /// Unlike OnFileOpened, the stack comes from the caller instead of being generated here.
        /// </summary>
        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // A command with a blank file name or blank arguments is ignored entirely.
            if (Mode == ProtectionMode.OFF || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(arguments))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;

            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // A single space joins the parts unless the arguments already start with one: "cmd"
            // with "/c dir" gives "cmd /c dir", and "cmd" with " /c dir" also gives "cmd /c dir".
            var commandPrefix = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
            var fullCommand = fileName + commandPrefix + arguments;

            if (_useAgentLib)
            {
                var doesStackContainCustomCode = _codeOriginUtil.DoesStackContainCustomCode(stack);
                // AgentLib analyses the joined command, file name included.
                var bypassesSecurity = _protectAgentLib.DoesFilePathBypassSecurity(fullCommand, doesStackContainCustomCode);
                Logger.Trace($"Cmd '{fullCommand}' via AgentLib. Result: {bypassesSecurity}");

                if (!bypassesSecurity)
                {
                    return;
                }
            }
            else
            {
                // The local check examines only the arguments, although the report below still
                // carries the joined command.
                if (!IsDangerousFilePath(arguments, stack))
                {
                    return;
                }
            }
            
            var isBlocking = ProtectHelper.IsInBlockingMode(this);
            
            // Details, sample value and log all use the joined command, so the recorded input
            // matches what AgentLib saw.
            var attackDetails = new PathTraversalDetailsDTM(fullCommand);

            ReportAttack(ProtectInfo.Create(_threadDataContainer.ThreadData), attackDetails, fullCommand, stack, isBlocking);

            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Command: {Log.Mask(fullCommand)}.");

            if (isBlocking)
            {
                throw new AttackBlockedException($"Dangerous file path opening detected by {Id}.");
            }
        }

        /// <summary>
        /// Markers are tested first and flag the path whatever the stack holds; the sensitive-path
        /// test also requires custom code on the stack.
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
            // Because && short-circuits, the stack is inspected only when the path matches a
            // sensitive fragment.
            return IsSensitivePath(path) && _codeOriginUtil.DoesStackContainCustomCode(stack);
        }

        private static bool IsSensitivePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Matching runs against PathUtil's result with the platform separator, not against the
            // raw input.
            path = PathUtil.ResolveCurrentAndParentComponents(path, Path.DirectorySeparatorChar);

            for (var index = 0; index < SensitivePaths.Length; index++)
            {
                // The first fragment found anywhere in the path ends the search; ordinal
                // case-insensitive matching means "ETC/PASSWD" also counts.
                var result = path.IndexOf(SensitivePaths[index], StringComparison.OrdinalIgnoreCase);
                if (result >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsKnownAttackSignatures(string path)
        {
            // A blank path holds no marker, so it is treated as safe.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            for (var index = 0; index < KnownAttackMarkers.Length; index++)
            {
                // Marker matching is ordinal and ignores case, so "::$DATA" and "::$data" both
                // match; the null character matches anywhere in the path.
                if (path.IndexOf(KnownAttackMarkers[index], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private void ReportAttack(ProtectInfo protectInfo, PathTraversalDetailsDTM attackDetails, string commandOrPath, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            // The input value is the path or joined command. Effective is the inverse of blocking,
            // so a monitored attack is reported as effective and a blocked one is not.
            var input = new UserInputDTM
                        {
                            Type = UserInputType.UNKNOWN,
                            Value = commandOrPath,
                            Applicable = true,
                            ConfirmedAttack = true,
                            Effective = !shouldBlock
                        };
            // The details are sanitized, serialized to JSON and wrapped in JRaw so the sample
            // embeds them as JSON rather than as an escaped string. The timestamp is taken in UTC
            // when the sample is built.
            var sample = new ProtectRuleSampleDTM
                         {
                             Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
                             Blocked = shouldBlock,
                             Stack = stack,
                             Input = input,
                             Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow)
                         };
            // Blocking mode is reported as Blocked; monitor-only mode, where the file access or
            // command goes ahead, is reported as Exploited.
            var sampleResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
            // Samples are recorded under this rule's Id, so the monitor/block outcome is
            // attributed to this rule.
            _sampleRecorder.RecordSample(protectInfo, Id, sample, sampleResult, true);
        }
    }
}
