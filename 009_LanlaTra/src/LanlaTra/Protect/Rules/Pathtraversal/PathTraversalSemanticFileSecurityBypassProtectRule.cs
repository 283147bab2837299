/*
 * Flags file opens and command executions aimed at sensitive system files or carrying data-stream
 * or NUL markers, whether or not any request input is involved. OnFileOpened checks the trimmed
 * path against a stack trace it generates itself, and OnCommandExecuted checks only the arguments
 * against the stack it is given. In IsBlockable a marker alone is enough, while a sensitive-file
 * path counts only when CodeOriginUtil finds custom code on the stack. A hit records a sample, and
 * in blocking mode it throws AttackBlockedException; Mode is OFF until Configure runs.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace LanlaTra.Protect.Rules.Pathtraversal
{
    public class PathTraversalSemanticFileSecurityBypassProtectRule : IConfigurableProtectRule
    {
        private readonly IRequestContext requestContext;

        private readonly IProtectSampleRecorder sampleRecorder;

        private readonly IStackTraceProvider stackTraceProvider;

        private readonly IProtectRuleModeEvaluator ruleModeEvaluator;

        private ProtectionMode mode;

        private readonly CodeOriginUtil custCodeFilter;

        private const String RuleId = "path-traversal-semantic-file-security-bypass";

        public String Id
        {
            get { return RuleId; }
        }

        public ProtectionMode Mode
        {
            get => this.mode;
            private set => mode = value;
        }

        /// <summary>
        /// Matched ordinally, ignoring case, so "::$index" in lower case is a marker too.
        /// </summary>
        private static readonly String[] SpecialDataStreams = { "::$DATA", "::$Index", "\0" };

        /// <summary>
        /// Matched as case-insensitive substrings of the resolved path, so "etc/passwd" matches
        /// both "/etc/passwd" and "/srv/etc/passwd".
        /// </summary>
        private static readonly string[] SpecialSystemFiles = new string[10]
        {
            "/proc/self",
            "etc/passwd",
            "etc/shadow",
            "etc/hosts",
            "etc/group",
            "etc/gshadow",
            "ntuser.dat",
            "\\Windows\\win.ini",
            "\\windows\\system32\\",
            "\\windows\\repair\\"
        };

        /// <summary>
        /// Namespace prefixes given to CodeOriginUtil, which uses them to decide whether a stack
        /// holds custom code.
        /// </summary>
        private static readonly string[] CodePathPrefixesToIgnore = new String[]
        {
            "System.", "Microsoft.", "Telrario", "Newtonsoft.Json."
        };

        public PathTraversalSemanticFileSecurityBypassProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            this.requestContext = requestContext;
            this.sampleRecorder = sampleRecorder;
            this.stackTraceProvider = stackTraceProvider;
            this.ruleModeEvaluator = ruleModeEvaluator;
            // Built once from the static prefix list and reused for every stack check.
            this.custCodeFilter = new CodeOriginUtil(CodePathPrefixesToIgnore);
            Mode = ProtectionMode.OFF;
        }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // Unlike the input tracing rule, this mode is used as read, with no perimeter
            // adjustment.
            this.Mode = this.ruleModeEvaluator.GetMode(config, "protect.rules.path-traversal-semantic-file-security-bypass.mode", Id, null, null);
        }

        public void OnFileOpened(String filePath, String trimmedPath)
        {
            // Only trimmedPath is checked and tested, but the sample reports filePath.
            if (Mode == ProtectionMode.OFF || String.IsNullOrWhiteSpace(trimmedPath))
            {
                return;
            }
            // Generated before the check because the sensitive-file test needs it; the marker test
            // does not.
            List<ProtectionRuleSampleStackTraceElement> list = stackTraceProvider.GenerateProtectStackTrace();
            if (this.IsBlockable(trimmedPath, list))
            {
                // this is duplicating info in case of blocking
                var block = ProtectHelper.IsInBlockingMode(this);
                var details = new PathTraversalDetailsDTM
                {
                    Path = filePath,
                };

                RecordSample(requestContext.Current, details, list, block);
                // Duplicate into agent log at debug level.
                Logging.LogDebug(() => "Path Traversal File Security Bypass detected. Path: " + filePath + ".");
                if (block)
                {
                    throw new AttackBlockedException("Dangerous file path opening detected.");
                }
            }
        }
  
        public void OnCommandExecuted(String fileName, String arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF || String.IsNullOrWhiteSpace(fileName) || String.IsNullOrWhiteSpace(arguments))
            {
                return;
            }
            Logging.LogVerbose(() => "PathTraversalSemanticFileSecurityBypassProtectRule.OnCommandExecuted: " + Id + " evaluating cmd '" + fileName + "' with arguments '" + arguments + "'");
            // Composes the reported command: "cmd.exe" with "/c type x" becomes "cmd.exe /c type
            // x", and arguments that already start with a space get no extra one. Only the
            // arguments are tested.
            var spacer = !arguments.StartsWith(" ", StringComparison.Ordinal) ? " " : string.Empty;
            // compose command to evaluate
            var path_to_evaluate_for_traversal = fileName + spacer + arguments;
            if (this.IsBlockable(arguments, stack))
            {
                // this is duplicating info in case of blocking
                var block = ProtectHelper.IsInBlockingMode(this);
                PathTraversalDetailsDTM details = new PathTraversalDetailsDTM
                {
                    Path = path_to_evaluate_for_traversal,
                };

                RecordSample(requestContext.Current, details, stack, block);

                // Duplicate into agent log at debug level.
                Logging.LogDebug(() => "Path Traversal File Security Bypass detected. Path: " + path_to_evaluate_for_traversal + ".");
                if (block)
                {
                    throw new AttackBlockedException("Dangerous file path opening detected.");
                }
            }

        }

        /// <summary>
        /// The marker test runs first and needs no stack; the sensitive-file test is tried only
        /// when no marker is found.
        /// </summary>
        private bool IsBlockable(String filePath, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Contains exploit marker
            if (ContainsFileTagMarker(filePath))
            {
                Logging.LogDebug("Blocking access to file being accessed with exploit marker in it: " + filePath);
                return true;
            }

            // Is blocking triggered by user code
            if (this.IsSystemFileAccessedDueToUserCode(filePath, stack))
            {
                // Triggered by user code
                Logging.LogDebug("Blocking access to system file being accessed by custom code: " + filePath);
                return true;
            }

            // Not attack
            return false;
        }

        private Boolean IsSystemFileAccessedDueToUserCode(String filePath, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            var isOpeningSystemFile = IsPathToSensitiveFile(filePath);
            // The && short-circuits, so the stack is inspected only for paths that name a
            // sensitive file.
            return isOpeningSystemFile && custCodeFilter.DoesStackContainCustomCode(stack);
        }

        private static Boolean IsPathToSensitiveFile(String filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            // . and .. components are resolved with the platform separator before matching, so the
            // list is compared against the resolved form.
            var resolvedPath = PathUtil.ResolveCurrentAndParentComponents(filePath, Path.DirectorySeparatorChar);
            for (var i = 0; i < SpecialSystemFiles.Length; i++)
            {
                if (resolvedPath.IndexOf(SpecialSystemFiles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any occurrence counts, so a path ending in "::$data" or containing a NUL is flagged
        /// wherever the marker appears.
        /// </summary>
        private static Boolean ContainsFileTagMarker(String filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            for (var i = 0; i < SpecialDataStreams.Length; i++)
            {
                if (filePath.IndexOf(SpecialDataStreams[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void RecordSample(RequestContext requestContext, PathTraversalDetailsDTM details, List<ProtectionRuleSampleStackTraceElement> stackTrace, Boolean block)
        {
            ProtectRuleSampleDTM protectRuleSampleDTM = new ProtectRuleSampleDTM();
            protectRuleSampleDTM.Details = new JRaw((object)JsonUtil.SerializeObject(details));
            protectRuleSampleDTM.Blocked = block;
            protectRuleSampleDTM.Stack = stackTrace;
            // The sample is stamped with the current UTC time and carries no Input, because it is
            // not tied to a request input.
            protectRuleSampleDTM.Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow);

            // If the request is not blocked, the file access or command goes ahead, so the finding
            // is reported as exploited.
            RuleAttackResult ruleAttackResult = !block ? RuleAttackResult.EXPLOITED : RuleAttackResult.BLOCKED_BY_RULE;
            RuleAttackResult evaluationResult = ruleAttackResult;

            this.sampleRecorder.RecordSample(requestContext, RuleId, protectRuleSampleDTM, evaluationResult, true);
        }
    }
}
