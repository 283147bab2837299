/*
 * Guards against HTTP requests that use methods outside a fixed list of known verbs. At request
 * start, a non-standard method on a non-static request is either blocked at once (reported as
 * BLOCKED, then an AttackBlockedException is thrown) or, in other active modes, saved as a METHOD
 * input in the current request's protect context. At request end, that saved input is looked up
 * again and reported as PROBED unless the response status shows the server rejected the method.
 * Configure must run first, because Mode stays OFF until then and both hooks return early while
 * OFF.
 */
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Exclusions;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.MethodTampering;

/// <summary>
/// Protect rule for Method Tampering
/// </summary>
public class MethodTamperingProtectRule : IRequestListeningProtectRule, IConfigurableProtectRule
{
    private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(MethodTamperingProtectRule));

    private readonly IRequestContext _requestContext;
    private readonly IProtectSampleRecorder _sampleRecorder;
    private readonly IExclusionManager _exclusionManager;
    private readonly IStackTraceProvider _stackTraceProvider;
    private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

    public MethodTamperingProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator)
    {
        _requestContext = requestContext;
        _sampleRecorder = sampleRecorder;
        _exclusionManager = exclusionManager;
        _stackTraceProvider = stackTraceProvider;
        _ruleModeEvaluator = ruleModeEvaluator;
        // Starting OFF means both request hooks do nothing until Configure has been called.
        Mode = ProtectionMode.OFF;
    }

    public string Id => "method-tampering";
    public ProtectionMode Mode { get; private set; }

    public void Configure()
    {
        Mode = _ruleModeEvaluator.GetMode("protect.rules.method-tampering.mode", Id);
    }

    public void OnRequestStart(RequestData request)
    {
        if (Mode == ProtectionMode.OFF)
        {
            return;
        }

        if (IsMethodTampering(request))
        {

            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // The lambda overload defers building the message until trace logging is enabled.
            Logger.Trace(() => $"{nameof(OnRequestStart)}. Should Block: {shouldBlock}.");
            UserInputDTM untrustedInput = new UserInputDTM
            {
                Value = request.Method,
                Type = UserInputType.METHOD
            };

            // The sample and the saved input go to the context's current request, not to the
            // request argument.
            RequestData data = _requestContext.Current;
            if (shouldBlock)
            {
                IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();
                // A matching code exclusion skips both the report and the block, so the request
                // continues untouched.
                if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
                {
                    return;
                }
                MethodTamperingDetailsDTM attackDetails = new MethodTamperingDetailsDTM { Method = request.Method };
                ReportAttack(data, true, attackDetails, stack, untrustedInput);

                // The attack is recorded before throwing, so a blocked request still produces a
                // sample.
                throw new AttackBlockedException($"HTTP Method Tampering detected by {Id}");
            }
            else
            {
                // Only the non-blocking path stores the input; OnRequestEnd reads it back under
                // the same Id to decide whether to report.
                data?.ProtectContext?.SaveInput(Id, untrustedInput, new List<string>());
            }
        }
    }

    public void OnRequestEnd(RequestData request, ResponseDefinition response)
    {
        if (Mode == ProtectionMode.OFF || response == null)
        {
            return;
        }

        RequestData data = _requestContext.Current;
        // An empty or missing list means OnRequestStart saved nothing for this request, for
        // example because the method was standard.
        List<UserInputDTM> protectionInputs = data?.ProtectContext?.GetInputs(Id);
        if (protectionInputs == null || protectionInputs.Count == 0)
        {
            return;
        }
        // Find returns the first METHOD input, or null if only other input types were saved under
        // this Id.
        UserInputDTM userInput = protectionInputs.Find(input => input.Type == UserInputType.METHOD);

        // Skip method tampering report if there is no corresponding UserInput
        // Elsewhere the exploit method may be listed as ineffective if there is no response code/it responds with 405/501 (not implemented)
        if (userInput == null || response.StatusCode == 405)
        {
            return;
        }
        else if (response.StatusCode != 501)
        {
            // The server accepted the method, report it as probed
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();
            MethodTamperingDetailsDTM attackDetails = new MethodTamperingDetailsDTM { Method = request.Method, ResponseCode = response.StatusCode };
            // For example, a method "FOO" answered with 200 is reported as PROBED with
            // ResponseCode 200, while 405 or 501 produces no sample.
            ReportAttack(data, false, attackDetails, stack, userInput);
        }
    }

    public static bool IsMethodTampering(RequestData request)
    {
        // The check is case-sensitive, so "get" counts as tampering while "GET" does not; a null
        // method is never flagged.
        return request.Method != null && !IsStandardMethod(request.Method) && !request.IsStaticRequest();
    }

    private void ReportAttack(RequestData data, bool shouldBlock, MethodTamperingDetailsDTM attackDetails, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
    {
        // The timestamp comes from the input's own Time, so the sample reflects when the input was
        // captured rather than when it is reported.
        ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
        {
            Details = new JRaw(JsonUtil.SerializeObject(attackDetails)),
            Blocked = shouldBlock,
            Stack = stack,
            Input = userInput,
            Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
        };

        // Only the blocking path passes true; the end-of-request path always records PROBED.
        RuleAttackResult attackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.PROBED;
        _sampleRecorder.RecordSample(data, Id, sample, attackResult, true);
    }

    private static bool IsStandardMethod(string method)
    {
        // List.Contains uses default string equality, which is ordinal and case-sensitive, and
        // scans the list linearly.
        return NormalMethods.Contains(method);
    }

    // Techniques outlined in https://owasp.org/www-pdf-archive//AppSecEU2012_MethodTamper.pdf
    private static readonly List<string> NormalMethods = new List<string>() { "ACL", "BASELINE-CONTROL", "CHECKIN", "CHECKOUT", "CONNECT", "COPY", "DELETE", "GET", "HEAD", "LABEL", "LOCK", "MERGE", "MKACTIVITY", "MKCALENDAR", "MKCOL", "MKWORKSPACE",
            "MOVE", "OPTIONS", "ORDERPATCH", "PATCH", "POST", "PROPFIND", "PROPPATCH", "PUT", "REPORT", "SEARCH", "TRACE", "UNCHECKOUT", "UNLOCK", "UPDATE", "VERSION-CONTROL" };
}
