/*
 * Checks file opens and command executions for paths that match either of two tests and records a
 * sample for each match. The first test looks for listed marker strings anywhere in the raw path.
 * The second looks for listed system locations in the normalised path, but only when
 * CodeOriginUtil finds custom code on the stack. The rule starts OFF and acts only after Configure
 * reads its mode. On a match, ReportAttack records a sample, and an AttackBlockedException is
 * thrown if ProtectHelper reports blocking mode.
 */
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model.Http;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    public class PathTraversalSemanticFileSecurityBypassProtectRule : IConfigurableProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PathTraversalSemanticFileSecurityBypassProtectRule));
        /// <summary>
        /// Exposed as Id and passed as the rule identifier when recording samples.
        /// </summary>
        private const string RuleId = "path-traversal-semantic-file-security-bypass";
        /// <summary>
        /// Matched case-insensitively, so "::$data" in lower case also matches here.
        /// </summary>
        private static readonly string[] KnownAttackMarkers = { "::$DATA", "::$Index", "\0" };
        /// <summary>
        /// These are substring tests on the normalised path, so "etc/passwd" also matches
        /// "/x/etc/passwd" or "etc/passwd.bak". A hit counts only when the stack also contains
        /// custom code.
        /// </summary>
        private static readonly string[] SensitivePaths =
        {
            // Not really sensitive to know these have been accessed, but important to know these paths together we likely have attacker-controlled input being used for the access.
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
        /// Class-name prefixes handed to CodeOriginUtil, which uses them when deciding whether a
        /// stack contains custom code.
        /// </summary>
        private static readonly string[] TrustedClassNames = { "System.", "Microsoft.", "Telrario", "Newtonsoft.Json." };


        /// <summary>
        /// Supplies the current request's data, which is attached to every recorded sample.
        /// </summary>
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        /// <summary>
        /// Applied to the details before they are serialised into a sample.
        /// </summary>
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly CodeOriginUtil _codeOriginUtil;


        public string Id => RuleId;
        /// <summary>
        /// Stays OFF until Configure runs, and while it is OFF both entry points return at once.
        /// </summary>
        public ProtectionMode Mode { get; private set; }

        public PathTraversalSemanticFileSecurityBypassProtectRule(IRequestContext requestContext,
                                                                  IProtectSampleRecorder sampleRecorder,
                                                                  IStackTraceProvider stackTraceProvider,
                                                                  IProtectRuleModeEvaluator ruleModeEvaluator,
                                                                  IProtectDataSanitizer protectDataSanitizer)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;

            // Built once per rule instance from the fixed prefix list.
            _codeOriginUtil = new CodeOriginUtil(TrustedClassNames);

            // Start object disabled. Activation will occur later
            Mode = ProtectionMode.OFF;
        }

        /// <summary>
        /// Must run before the rule does anything. It reads the mode from the rule's configuration
        /// key, with Id passed alongside.
        /// </summary>
        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal-semantic-file-security-bypass.mode", Id);
        }

        /// <summary>
        /// Only trimmedPath is tested. The untrimmed filePath is what goes into the details, the
        /// sample and the masked log line. A null or blank trimmedPath is ignored.
        /// </summary>
        public void OnFileOpened(string filePath, string trimmedPath)
        {
            // Validate basic parameters
            if (Mode == ProtectionMode.OFF || string.IsNullOrWhiteSpace(trimmedPath))
            {
                return;
            }

            // The stack is generated only after the OFF check, and it serves both the custom-code
            // test and the recorded sample.
            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            if (!IsDangerousFilePath(trimmedPath, stack))
            {
                return;
            }

            // Reporting happens whatever this returns, and the result only sets the Blocked flag
            // and decides whether to throw.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            var details = new PathTraversalDetailsDTM(filePath);
            // The sample is recorded before any throw, so blocked cases are still reported with
            // Blocked set to true.
            ReportAttack(_requestContext.Current, details, filePath, stack, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Path: {Log.Mask(filePath)}.");

            if (shouldBlock)
            {
                throw new AttackBlockedException("Dangerous file path opening detected by " + Id + ".");
            }
        }

        /// <summary>
        /// Unlike OnFileOpened, the stack comes from the caller. Both fileName and arguments must
        /// be non-blank. Only arguments are tested, and fileName appears only in the reported
        /// command.
        /// </summary>
        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(arguments))
            {
                return;
            }

            Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");
            // For example, "cat" with "/etc/passwd" becomes "cat /etc/passwd", while " -a" already
            // begins with a space and gives "cat -a".
            var needsSpace = arguments.StartsWith(" ", StringComparison.Ordinal) == false;
            var fullCommand = fileName + (needsSpace ? " " : string.Empty) + arguments;

            // A marker or sensitive path that appears only in fileName does not trigger the rule.
            if (!IsDangerousFilePath(arguments, stack))
            {
                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            var details = new PathTraversalDetailsDTM(fullCommand);
            ReportAttack(_requestContext.Current, details, fullCommand, stack, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Command: {Log.Mask(fullCommand)}.");

            if (shouldBlock)
            {
                throw new AttackBlockedException("Dangerous file path opening detected by " + Id + ".");
            }
        }

        /// <summary>
        /// Markers are checked first and need no stack. The sensitive-path test also requires
        /// custom code on the stack.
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
            // listed location.
            return IsSensitivePath(path) && _codeOriginUtil.DoesStackContainCustomCode(stack);
        }

        private static bool IsSensitivePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // "." and ".." components are resolved with the platform separator before matching, so
            // the list is compared against the resolved form.
            var normalizedPath = PathUtil.ResolveCurrentAndParentComponents(path, System.IO.Path.DirectorySeparatorChar);
            for (var i = 0; i < SensitivePaths.Length; i++)
            {
                // The first matching entry ends the scan. Matching ignores case, so
                // "\WINDOWS\System32\" matches as well.
                if (normalizedPath.IndexOf(SensitivePaths[i], StringComparison.OrdinalIgnoreCase) >= 0)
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

            for (int i = 0; i < KnownAttackMarkers.Length; i++)
            {
                // The scan returns on the first marker found, and one hit is enough.
                if (path.IndexOf(KnownAttackMarkers[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void ReportAttack(RequestData data, PathTraversalDetailsDTM attackDetails, string commandOrPath, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            var event2 = new ProtectRuleSampleDTM()
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = new UserInputDTM()
                {
                    Type = UserInputType.UNKNOWN,
                    Value = commandOrPath,
                    Applicable = true,
                    ConfirmedAttack = true,
                    Effective = !shouldBlock
                },
                Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow)
            };

            // BLOCKED_NOT_YET_EXPLOITED pairs with Blocked=true and EXPLOITED with Blocked=false,
            // which keeps the result consistent with the sample flags.
            var attackResult = shouldBlock ? RuleAttackResult.BLOCKED_NOT_YET_EXPLOITED : RuleAttackResult.EXPLOITED;
            _sampleRecorder.RecordSample(data, RuleId, event2, attackResult, true);
        }
    }
}
