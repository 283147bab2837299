using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model.Http;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using static System.IO.Path;
using static LanlaTra.Protect.ProtectHelper;

namespace LanlaTra.Protect.Rules.Pathtraversal;

// Path traversal exploit examples:
// SEMANTIC_FILE_SECURITY_BYPASS
// File.open("~/example.txt::$DATA")
// File.open("/example/test/folder/../../../../../../../etc/passwd")
// File.open("C:\temp\test.txt:ltest.jsp") or
// File.open("C:\temp\test.txt:ltest.jsp:$INDEX_ALLOCATION") or
// File.open("C:\temp\test.txt:ltest.jsp::$DATA")
// 
// Command examples:
// cat servlet/Account_param\x00/../../../configTest/webapps/c/WEB-INF/web.xml
// cmd /c start \\servlet/Account_param\x00/../../../configTest/webapps/c/WEB

/// <summary>
/// Checks for Path Traversal Semantic File Security Bypass
/// </summary>
public class PathTraversalSemanticFileSecurityBypassProtectRule : IConfigurableProtectRule
{
    /// <summary>
    /// Rule that flags paths or command arguments holding a known bypass marker, or a sensitive
    /// system path reached while custom code is on the stack.
    /// </summary>
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("PathTraversalSemanticFileSecurityBypassProtectRule");

    private const string RuleId = "path-traversal-semantic-file-security-bypass";
    /// <summary>
    /// Markers are matched ordinally, ignoring case, so "::$data" matches "::$DATA"; "\0" matches
    /// an embedded null character anywhere in the string.
    /// </summary>
    private static readonly string[] KnownAttackMarkers = new string[] { "::$DATA", "::$Index", "\0" };

    // list of known sensitive paths to attempt to read.
    // For Unix-based systems, / separators are used.
    // For Windows-based systems, \ separators are used.
    private static readonly string[] SensitivePaths = new string[]
    {
        // Unix Systems
        "/proc/self",
        "etc/passwd",
        "etc/shadow",
        "etc/hosts",
        "etc/groups",
        "etc/gshadow",

        // Windows Systems
        // If / is used on Windows, get redirected to \
        "ntuser.dat",
        @"\Windows\win.ini",
        @"\windows\system32\",
        @"\windows\repair\"
    };

    // Include confirmed third-party software
    private static readonly string[] TrustedClassNames = new string[]
    {
        "System.",
        "Microsoft.",
        "Telrario",
        // NewtonSoft Json is included in packaged sensor, appears in stacktraces for some instances of command execution
        "Newtonsoft.Json."
    };

    private readonly IRequestContext _requestContext;
    private readonly IProtectSampleRecorder _sampleRecorder;
    private readonly IStackTraceProvider _stackTraceProvider;
    private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
    private readonly IProtectDataSanitizer _protectDataSanitizer;

    private readonly CodeOriginUtil _codeOriginUtil;

    public string Id => RuleId;

    public ProtectionMode Mode { get; private set; }

    public PathTraversalSemanticFileSecurityBypassProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectDataSanitizer protectDataSanitizer)
    {
        _requestContext = requestContext;
        _sampleRecorder = sampleRecorder;
        _stackTraceProvider = stackTraceProvider;
        _ruleModeEvaluator = ruleModeEvaluator;
        _protectDataSanitizer = protectDataSanitizer;
        // TrustedClassNames is handed to CodeOriginUtil, which decides whether a stack holds
        // custom code for the sensitive-path check.
        _codeOriginUtil = new CodeOriginUtil(TrustedClassNames);
        // The rule stays OFF until Configure runs, so both hooks return at once before that.
        Mode = ProtectionMode.OFF;
    }

    public void Configure()
    {
        Mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal-semantic-file-security-bypass.mode", Id);
    }

    public void OnFileOpened(string filePath, string trimmedPath)
    {
        // Detection runs on trimmedPath, but the report and log use filePath, so the sample shows
        // the path as the caller passed it.
        if (Mode == ProtectionMode.OFF || string.IsNullOrWhiteSpace(trimmedPath))
        {
            return;
        }

        // The stack is built before detection because the sensitive-path check needs it, and the
        // same stack goes into the sample.
        IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();

        if (IsDangerousFilePath(trimmedPath, stack))
        {
            PathTraversalDetailsDTM attackDetails = new PathTraversalDetailsDTM(filePath);
            bool shouldBlock = IsInBlockingMode(this);
            // The sample is recorded before the throw, so a blocked attempt is still reported.
            ReportAttack(_requestContext.Current, attackDetails, filePath, stack, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Path: {Log.Mask(filePath)}.");

            if (shouldBlock)
            {
                throw new AttackBlockedException($"Dangerous file path opening detected by {Id}.");
            }
        }
    }

    public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
    {
        // A command with blank arguments is never checked, even if fileName alone looks sensitive.
        if (Mode == ProtectionMode.OFF || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(arguments))
        {
            return;
        }

        Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

        // Example: "cat" with "/etc/passwd" gives "cat /etc/passwd"; "cat" with " /etc/passwd"
        // also gives "cat /etc/passwd", with no doubled space.
        string spaceBetweenCmds = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
        string fullCommand = fileName + spaceBetweenCmds + arguments;

        // Only the arguments are checked; fullCommand is used just for reporting.
        if (IsDangerousFilePath(arguments, stack))
        {
            PathTraversalDetailsDTM attackDetails = new PathTraversalDetailsDTM(fullCommand);
            bool shouldBlock = IsInBlockingMode(this);
            ReportAttack(_requestContext.Current, attackDetails, fullCommand, stack, shouldBlock);
            Logger.Debug(() => $"Path Traversal File Security Bypass detected. Command: {Log.Mask(fullCommand)}.");

            if (shouldBlock)
            {
                throw new AttackBlockedException($"Dangerous file path opening detected by {Id}.");
            }
        }
    }

    private bool IsDangerousFilePath(string path, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
    {
        // Markers flag no matter who calls; sensitive paths flag only when custom code is on the
        // stack.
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
        // The stack is walked only when the path already matches a sensitive entry.
        return IsSensitivePath(path) && _codeOriginUtil.DoesStackContainCustomCode(stack);
    }

    private static bool IsSensitivePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Components are resolved with DirectorySeparatorChar, so the separator follows the host
        // platform.
        string normalizedPath = PathUtil.ResolveCurrentAndParentComponents(path, DirectorySeparatorChar);

        // Do a string contains check on all sensitive paths known to be attempted to read
        for (int i = 0; i < SensitivePaths.Length; i++)
        {
            // Case-insensitive substring match: "C:\WINDOWS\System32\drivers" matches
            // "\windows\system32\", and "/var/etc/passwd.bak" matches "etc/passwd".
            if (normalizedPath.IndexOf(SensitivePaths[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// Other markers
    /// The null character (%00) is interpreted by the operating system as the end of the string, everything after the null character (%00) will be discarded
    /// append string file::$DATA to read the file web.xml data
    private static bool ContainsKnownAttackSignatures(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        foreach (string marker in KnownAttackMarkers)
        {
            if (path.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    private void ReportAttack(RequestData data, PathTraversalDetailsDTM attackDetails, string commandOrPath, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
    {
        // The input is always marked applicable and a confirmed attack, with type UNKNOWN.
        UserInputDTM untrustedInput = new UserInputDTM
        {
            Type = UserInputType.UNKNOWN,
            Value = commandOrPath,
            Applicable = true,
            ConfirmedAttack = true,
            Effective = !shouldBlock // The attack was ineffective if the framework blocked the response
        };

        ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
        {
            Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
            Blocked = shouldBlock,
            Stack = stack,
            Input = untrustedInput,
            Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow)
        };

        // A detection that is not blocked is recorded as EXPLOITED, not PROBED.
        RuleAttackResult attackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
        _sampleRecorder.RecordSample(data, RuleId, sample, attackResult, true);
    }
}
