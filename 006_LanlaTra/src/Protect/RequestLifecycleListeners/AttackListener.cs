/*
 * Scans incoming request data for attacks against the configured protect rules and keeps what it
 * finds for reporting. Configure picks the enabled rules from the app settings, and until it finds
 * at least one, every request handler returns at once. OnRequestStart, OnParameterResolved,
 * OnFileUploadResolved and OnBodyInputReceived pass each input (URI, querystring, cookies,
 * headers, parameters, upload file names, body fields) through a Scan helper into Evaluate.
 * Evaluate checks the analysis cache, asks the rule, and throws AttackBlockedException for a match
 * under BLOCK_AT_ENTRY. Matched and worth-watching inputs are saved on the request's
 * ProtectContext, and OnRequestEnd turns confirmed but ineffective attacks into samples, then
 * clears that context.
 */
using Antlr4.Runtime.Misc;
using DalteNo.Configurations;
using DalteNo.InputTypes;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utils;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static DalteNo.Logs.Logging;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Attack listener, listens for various request events and analysis request parameters for attacks based of off loaded protect rules
    /// </summary>
    public class AttackListener : IListenRequestLifecycle
    {
        #region Members
        /// <summary>
        /// Stays false until Configure finds at least one enabled rule. Every public handler
        /// returns immediately while it is false, which also keeps the handlers away from the rule
        /// lists, which are still null before Configure has run.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Values shorter than this never reach a rule. For a three-character value such as "abc",
        /// Evaluate returns the ignored result, so the Scan helper logs it as no match and nothing
        /// is cached or saved.
        /// </summary>
        private const int MinimumAttackLength = 4; // smaller than this cannot possibly be detected
        /// <summary>
        /// One shared DONT_CARE result. It is returned for null or short values and also replaces a
        /// null answer from a rule, so Evaluate never gives a null evaluation to the Scan helpers.
        /// </summary>
        private static readonly InputEvaluation _ignored = new InputEvaluation(EvaluationResult.DONT_CARE);
        /// <summary>
        /// Evaluate takes no request argument, so it reads the current request from here when it
        /// records a perimeter block sample.
        /// </summary>
        private readonly IRequestContext _requestContext;
        private readonly ProtectRuleCollection _ruleCollection;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IExclusionManager _exclusionManager;
        /// <summary>
        /// Evaluation results keyed by input value and rule id. The constructor replaces it when
        /// configuration turns the cache off.
        /// </summary>
        private readonly IAnalysisCache _analysisCache;
        private readonly IHttpUtility _httpUtility;
        /// <summary>
        /// Rules from the collection whose id is enabled in the app settings. Configure sets them
        /// and every handler reads them.
        /// </summary>
        private List<IInputTracingProtectRule> _enabledInputTracingRules;
        private List<IRequestListeningProtectRule> _enabledRequestListeningRules;
        /// <summary>
        /// Decides which header name/value pairs OnRequestStart skips before any rule sees them.
        /// </summary>
        private readonly SafeHeaderChecker _safeHeaderChecker;
        private readonly IStackTraceProvider _stackTraceProvider;
        #endregion Members

        #region Constructor

        public AttackListener(IConfiguration config,
            ProtectRuleCollection ruleCollection,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IProtectLogsManager protectLogs,
            IExclusionManager exclusionManager,
            IAnalysisCache analysisCache,
            IHttpUtility httpUtility,
            IStackTraceProvider stackTraceProvider)
        {
            _ruleCollection = ruleCollection;
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _exclusionManager = exclusionManager;
            _analysisCache = analysisCache;
            _httpUtility = httpUtility;
            _stackTraceProvider = stackTraceProvider;

            // Evaluate calls the cache for every value without checking it for null. Turning the
            // cache off therefore swaps in a DisabledAnalysisCache instead of clearing the field.
            var isAnalysisCacheEnabled = config.GetBoolValue("protect.analysis_cache.enable");
            if (!isAnalysisCacheEnabled)
            {
                LogInfo(() => "Protect analysis cache is disabled.");
                _analysisCache = new DisabledAnalysisCache();
            }

            _safeHeaderChecker = new SafeHeaderChecker();
        }

        #endregion constructor

        #region event handlers

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings) { }

        /// <summary>
        /// A rule is enabled when the app settings list a protection rule with the same id whose
        /// mode is anything but OFF. Collection rules with no matching settings entry stay
        /// disabled, and each call rebuilds both lists from scratch.
        /// </summary>
        public void Configure(ProtectSettings protectSettings, [NotNull] AppProtectSettings appSettings)
        {
            if (appSettings?.ProtectionRules != null)
            {
                _enabledInputTracingRules =
                    _ruleCollection.InputTracingRules
                        .Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != ProtectionMode.OFF)).ToList();

                _enabledRequestListeningRules =
                    _ruleCollection.RequestListeningRules
                        .Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != ProtectionMode.OFF)).ToList();

                // The listener becomes active if either list holds a rule. With both lists empty,
                // the handlers skip all work even though Configure ran.
                _enabled = _enabledInputTracingRules.Count > 0 || _enabledRequestListeningRules.Count > 0;
            }
            else
            {
                // Missing settings leave both lists empty rather than null and turn the listener
                // off.
                LogWarning(() => $"AttackListener.Configure: Did not have protect settings.  Rules will be disabled");
                _enabledRequestListeningRules = new ArrayList<IRequestListeningProtectRule>();
                _enabledInputTracingRules = new List<IInputTracingProtectRule>();
                _enabled = false;
            }
        }

        /// <summary>
        /// Runs the request-listening start hooks first, then scans the URI, querystring, cookies
        /// and headers with every input-tracing rule that the URL does not exclude. Nothing here is
        /// caught, so an AttackBlockedException from Evaluate under BLOCK_AT_ENTRY leaves this
        /// method at once and skips the remaining inputs and rules.
        /// </summary>
        public void OnRequestStart([NotNull]RequestContext request)
        {
            if (!_enabled)
            {
                return;
            }

            var qs = request.QueryString;
            var uri = request.Uri;
            LogVerbose(() => $"AttackListener.OnRequestStart: Uri: {uri}, qs: {qs}");

            // Each exclusion-kind flag is read once per request. When no exclusions of that kind
            // exist, the flag short-circuits the per-input lookups below.
            var hasQuerystringExclusions = _exclusionManager.HasQuerystringExclusions(ExclusionMode.Protect);
            var hasCookieExclusions = _exclusionManager.HasCookieExclusions(ExclusionMode.Protect);
            var hasHeaderExclusions = _exclusionManager.HasHeaderExclusions(ExclusionMode.Protect);

            for (var i = 0; i < _enabledRequestListeningRules.Count; i++)
            {
                var rule = _enabledRequestListeningRules[i];
                // A URL exclusion skips only this rule's start hook, and the other rules still
                // run.
                var isRuleDisabled = _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri);

                if (isRuleDisabled)
                {
                    LogVerbose(()=>$"AttackListener.OnRequestStart: Not inspecting request listening {rule.Id} rule for {uri} due to URL exclusion");
                    continue;
                }
                rule.OnRequestStart(request);
            }

            // URL exclusions are resolved once here, so the cookie and header loops below only see
            // rules that apply to this URI.
            var applicableInputTracingRules = new List<IInputTracingProtectRule>();
            for (var i = 0; i < _enabledInputTracingRules.Count; i++)
            {
                var rule = _enabledInputTracingRules[i];
                var ruleId = rule.Id;
                var isRuleDisabled = _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId, uri);

                if (isRuleDisabled)
                {
                    LogVerbose(() => $"AttackListener.OnRequestStart: Not inspecting input tracing {ruleId} rule for {uri} due to URL exclusion");
                    continue;
                }

                applicableInputTracingRules.Add(rule);
            }

            // With no applicable input-tracing rule, the Cookie header is never parsed and the
            // headers are never walked.
            if (applicableInputTracingRules.Count == 0) { return; }

            // send cookie name/value pairs to the enabled rules
            var cookies = _httpUtility.ParseCookieHeader(request.GetHeaderValue("Cookie")) ?? new List<NameValuePair>();

            // Rules form the outer loop here. Each rule scans the URI, the querystring, the cookie
            // names and the cookie values in turn before the next rule starts.
            for (var i = 0; i < applicableInputTracingRules.Count; i++)
            {
                var rule = applicableInputTracingRules[i];
                var ruleId = rule.Id;

                if (rule.AppliesToInputType(UserInputType.URI))
                {
                    ScanUri(request, rule, uri);
                }

                // A null or empty querystring is never evaluated, so nothing is logged or saved
                // for it.
                if (!string.IsNullOrEmpty(qs) && rule.AppliesToInputType(UserInputType.QUERYSTRING))
                {
                    // Querystring exclusions are matched by rule and URI only, because the
                    // querystring is scanned as one whole string with no parameter name.
                    var isQuerystringExclusion = hasQuerystringExclusions &&
                        _exclusionManager.IsQuerystringExclusion(ExclusionMode.Protect, ruleId, uri);

                    if (!isQuerystringExclusion)
                    {
                        ScanQueryString(request, rule, qs);
                    }
                    else
                    {
                        LogVerbose(()=> $"AttackListener.OnRequestStart: Ignoring querystring for {ruleId} on {uri} due to Input exclusion");
                    }
                }

                var shouldScanCookieNames = rule.AppliesToInputType(UserInputType.COOKIE_NAME);
                var shouldScanCookieValues = rule.AppliesToInputType(UserInputType.COOKIE_VALUE);

                if (shouldScanCookieNames)
                {
                    foreach (var cookie in cookies)
                    {
                        // A cookie with an empty name is skipped for name scanning only, and its
                        // value is still checked in the loop below.
                        if (!string.IsNullOrEmpty(cookie.name))
                        {
                            var isCookieExclusion = hasCookieExclusions &&
                            _exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.PARAMETER_NAME,cookie.name);

                            if (!isCookieExclusion)
                            {
                                ScanCookieName(request, rule, cookie);
                            }
                            else
                            {
                                LogVerbose(()=>$"AttackListener.OnRequestStart: Ignoring cookie names for {ruleId} on {uri} due to Input exclusion");
                            }
                        }
                    }
                }

                if (shouldScanCookieValues)
                {
                    foreach (var cookie in cookies)
                    {
                        if (!string.IsNullOrEmpty(cookie.value))
                        {
                            // Value exclusions are looked up by the cookie's name with the
                            // PARAMETER_NAME input type, the same lookup the name loop uses. One
                            // name exclusion therefore covers both the name and the value of that
                            // cookie.
                            var isCookieExclusion =
                                hasCookieExclusions &&
                                _exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.PARAMETER_NAME, cookie.name);

                            if (!isCookieExclusion)
                            {
                                ScanCookieValue(request, rule, cookie);
                            }
                            else
                            {
                                LogVerbose(() => $"AttackListener.OnRequestStart: Ignoring cookie values for {ruleId} on {uri} due to Input exclusion");
                            }
                        }
                    }
                }
            }

            // Headers form the outer loop here and rules the inner one, the reverse of the cookie
            // loop. Each header's value is fetched and checked against the safe list once per
            // header instead of once per rule.
            foreach (var h in request.Headers)
            {
                var headerName = h.Key;
                var headerValue = request.GetHeaderValue(headerName);

                // The Cookie header is skipped whatever its case, because its pairs were already
                // scanned as cookie names and values above.
                var isCookie = string.Compare("Cookie", headerName,StringComparison.OrdinalIgnoreCase)==0; // skip cookie headers
                var isIgnoredHeaderValue = _safeHeaderChecker.IsSafeHeaderValue(headerName, headerValue);

                if (isCookie || isIgnoredHeaderValue) { continue; }

                for (var i = 0; i < applicableInputTracingRules.Count; i++)
                {
                    var rule = applicableInputTracingRules[i];
                    var ruleId = rule.Id;

                    // Rules that don't take header values are skipped, and so are empty header
                    // values.
                    if (!rule.AppliesToInputType(UserInputType.HEADER_VALUE) || string.IsNullOrEmpty(headerValue)) { continue; }

                    var isHeaderExclusion = hasHeaderExclusions &&
                        _exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.HEADER_NAME, h.Key);
                        
                    if (isHeaderExclusion)
                    {
                        LogVerbose(() => $"AttackListener.OnRequestStart: Ignoring header for {ruleId} on {uri} due to Input exclusion");
                        continue;
                    }

                    // The header name goes along, so the rule and the saved input both know which
                    // header held the value.
                    ScanHeader(request, rule, h.Key, headerValue);
                }
            }
        }

        /// <summary>
        /// Called when parameters are resolved for the request.
        /// </summary>
        /// <param name="request">The request</param>
        /// <param name="parameterName">parameter name or null for body parameters</param>
        /// <param name="parameterValues">parameter values</param>
        public void OnParameterResolved([NotNull]RequestContext request, string parameterName, IList<string> parameterValues)
        {
            if (!_enabled)
            {
                return;
            }

            // Everything except AttackBlockedException is caught and logged, so a failing rule or
            // a null value list never escapes to the caller. A block still propagates, after it
            // has been stored as PendingBlockException on the request.
            try
            {
                if (parameterValues == null)
                {
                    // This is thrown inside the try, so the outer catch logs it. A null value list
                    // therefore ends the call with an error log and no scanning.
                    throw new ArgumentNullException(nameof(parameterValues));
                }

                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    bool parameterExcluded;

                    var rule = _enabledInputTracingRules[i];
                    // A rule that takes neither parameter names nor parameter values is skipped
                    // before any exclusion lookup.
                    var shouldCheckParameterNames = rule.AppliesToInputType(UserInputType.PARAMETER_NAME);
                    var shouldCheckParameterValues = rule.AppliesToInputType(UserInputType.PARAMETER_VALUE);

                    if (!(shouldCheckParameterValues || shouldCheckParameterNames))
                    {
                        // rule doesn't care
                        continue;
                    }

                    // Framework fields are tested by parameter name, which does not depend on the
                    // rule, so every rule skips the same fields.
                    if (AspNetUtil.IsAspNetFrameworkField(parameterName))
                    {
                        LogVerbose(()=>$"AttackListener.OnParameterResolved: {rule.Id} skip check of ASP.NET framework parameter value - {parameterName}");
                        continue;
                    }

                    // A URL exclusion skips both name and value scanning for this rule.
                    var isRuleDisabled = _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri);

                    if (isRuleDisabled)
                    {
                        LogVerbose(() => $"AttackListener.OnParameterResolved: Ignoring parameter input scanning for rule {rule.Id} on {request.Uri} due to URL exclusion");
                        continue;
                    }

                    var hasParameterNameExclusions = _exclusionManager.HasParameterExclusions(ExclusionMode.Protect);
                    // An empty or null parameter name is not looked up in the exclusions, so body
                    // parameters, which arrive with a null name, are still scanned here.
                    parameterExcluded = !string.IsNullOrEmpty(parameterName) && (hasParameterNameExclusions &&
                                        _exclusionManager.IsInputExclusion(ExclusionMode.Protect, rule.Id, request.Uri, ExclusionInputType.PARAMETER_VALUE, parameterName));

                    LogVerbose(()=>$"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: {rule.Id} - RaspRuleParameterListener.{nameof(OnParameterResolved)}: Excluded: {parameterExcluded}, Uri: {request.Uri}, parameter: {parameterName}");

                    if (parameterExcluded)
                    {
                        // this [name, value] is excluded for this [rule, uri]
                        continue;
                    }

                    if (shouldCheckParameterNames)
                    {
                        // evaluate parameter name - POST a=b results in parameter name of a
                        var parameterValue = parameterValues.Count > 0 ? parameterValues[0] : "";
                        // The name is what gets evaluated. The first value, or "" when the list is
                        // empty, is kept only as the saved input's value.
                        try
                        {
                            ScanParameterName(request, rule, parameterName, parameterValue);
                        }
                        catch (AttackBlockedException a)
                        {
                            // The block is stored on the request's ProtectContext before it is
                            // rethrown. The outer catch rethrows it again, so it reaches the
                            // caller.
                            request.ProtectContext.PendingBlockException = a;
                            throw;
                        }
                        catch (Exception e)
                        {
                            // Any other failure on the name is logged, and the loop goes on to the
                            // values and the remaining rules.
                            LogError($"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: Problem scanning parameter name {parameterName} for {rule.Id}.  Error: {e}");
                        }
                    }

                    // if PARAMETER_VALUE is not a queried input type, continue
                    if (!shouldCheckParameterValues)
                    {
                        continue;
                    }

                    // evaluate each value
                    for (var index = 0; index < parameterValues.Count; index++)
                    {
                        var parameterValue = parameterValues[index];
                        // Each value is scanned on its own. A failure on one value is logged and
                        // the next value still runs, while a block ends the whole call.
                        try
                        {
                            // Values are tagged REQUEST_PARAMETER with no document path, and
                            // ScanParameterValue copies these onto the saved input only on a
                            // confirmed match.
                            ScanParameterValue(request, rule, parameterName, parameterValue, UserInputDocumentType.REQUEST_PARAMETER, null);
                        }
                        catch (AttackBlockedException a)
                        {
                            request.ProtectContext.PendingBlockException = a;
                            throw;
                        }
                        catch (Exception e)
                        {
                            LogError($"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: Problem scanning parameter value {parameterValue ?? "null"} for {parameterName} for {rule.Id}.  Error: {e}");
                        }
                    }
                }
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogError($"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: Unexpected error scanning parameters: {e}");
            }
        }

        /// <summary>
        /// Scans one upload file name with each rule that takes MULTI_PART_FILE_NAME and is not
        /// URL-excluded. It handles errors like OnParameterResolved: a block is stored as
        /// PendingBlockException and rethrown, and any other error is logged and the next rule
        /// runs.
        /// </summary>
        public void OnFileUploadResolved([NotNull] RequestContext request, string fileName)
        {
            if (!_enabled)
            {
                return;
            }

            try
            {
                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    if (!rule.AppliesToInputType(UserInputType.MULTI_PART_FILE_NAME))
                    {
                        continue;
                    }

                    var isRuleDisabled = _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri);

                    if (isRuleDisabled)
                    {
                        LogVerbose(()=> $"AttackListener.OnFileUploadResolved: Ignoring file upload name scanning for rule {rule.Id} on {request.Uri} due to URL exclusion");
                        continue;
                    }
                    try
                    {
                        // The file name is evaluated as given; a null name returns the ignored
                        // result in Evaluate.
                        ScanMultipartName(request, rule, fileName);
                    }
                    catch (AttackBlockedException a)
                    {
                        request.ProtectContext.PendingBlockException = a;
                        throw;
                    }
                    catch (Exception e)
                    {
                        LogError($"{nameof(AttackListener)}.{nameof(OnFileUploadResolved)}: Problem scanning multipart name {fileName} for {rule.Id}.  Error: {e}");
                    }
                }
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogError(() => $"{nameof(AttackListener)}.{nameof(OnFileUploadResolved)}: Unexpected error scanning multipart file names: {e}");
            }
        }
        #endregion event handers

        #region Helpers

        /// <summary>
        /// Evaluate with caching and throw if it's an attack and blocking is enabled
        /// </summary>
        /// <param name="type">the input type</param>
        /// <param name="name">the parameter name if type is relevant</param>
        /// <param name="value">the input value</param>
        /// <param name="rule">The rule</param>
        private InputEvaluation Evaluate(UserInputType type, string name, string value, IInputTracingProtectRule rule)
        {
            // only interested in values of this length or greater
            if (value == null|| value.Length < MinimumAttackLength)
            {
                // A null value or one under MinimumAttackLength gets the shared DONT_CARE result
                // without touching the cache or the rule. A 4-character value passes this check
                // and is evaluated.
                return _ignored;
            }

            var ruleId = rule.Id;
            // The cache key is only the value and the rule id, not the input type or name. Text
            // first seen in a header and later in a parameter reuses the first result without
            // asking the rule again. A cached match still goes through the block check below.
            var eval = _analysisCache.GetCachedResultFor(value, ruleId);

            if (eval == null)
            {
                // do evaluation
                var traits = ProtectHelper.GetCommonTraits(value);
                // A null from the rule becomes the ignored result, so the value cached and
                // returned here is never null.
                eval = rule.EvaluateInput(type, name, value, traits) ?? _ignored;

                LogVerbose(()=>$"{ruleId} - evaluated {type} name: {name}, value: {value}.  Result: {eval?.Result.ToString() ?? "null"}");

                // PARAMETER_VALUE inputs named as ASP.NET framework fields are evaluated each time
                // and never stored in the cache.
                if (!IsKnownDynamicInput(type, name))
                {
                    _analysisCache.SaveResult(value, ruleId, eval);
                }
            }
            else
            {
                LogVerbose(()=>$"{ruleId} - cached result for {type} name: {name}, value: {value}.  Result: {eval?.Result.ToString()}");
            }

            // Only BLOCK_AT_ENTRY mode raises here, at the moment of input analysis, so the request
            // stops before the application handles it. Other modes only return the result, and the
            // caller saves the input for handling at request end.
            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE && rule.Mode == ProtectionMode.BLOCK_AT_ENTRY)
            {
                // The request comes from the injected context. Without a ProtectContext no sample
                // is recorded, but the exception below is still thrown.
                var rc = _requestContext.Current;
                // BlockAtEntryAlreadyRecorded allows one perimeter sample per request, even if
                // several inputs or rules match before the request stops.
                if(rc?.ProtectContext != null && !rc.ProtectContext.BlockAtEntryAlreadyRecorded)
                {
                    RecordPerimeterBlockSample(rc, rule, type, name, value, eval);
                    rc.ProtectContext.BlockAtEntryAlreadyRecorded = true;
                }

                LogDebug(() => $"Attack detected. BlockAtEntry was true - throwing exception. Rule: {ruleId} type: {type} name: {name} value: {value}.");
                // The exception passes up through the Scan helper and its caller.
                // OnParameterResolved and OnFileUploadResolved store it as PendingBlockException
                // before rethrowing.
                throw new AttackBlockedException("Attack detected and blocked by " + ruleId, true);
            }
            return eval;
        }

        /// <summary>
        /// True only for PARAMETER_VALUE inputs whose name is an ASP.NET framework field. Evaluate
        /// uses it to keep those results out of the cache.
        /// </summary>
        private static bool IsKnownDynamicInput(UserInputType type, string name)
        {
            return type == UserInputType.PARAMETER_VALUE && AspNetUtil.IsAspNetFrameworkField(name);
        }

        /// <summary>
        /// Creates and records a sample for perimeter blocking so this sample can see trace eventually
        /// </summary>
        private void RecordPerimeterBlockSample(RequestContext context, IInputTracingProtectRule rule, UserInputType type, string name, string value, InputEvaluation eval)
        {
            // The input is marked as a confirmed attack that was not effective and gets a UTC
            // timestamp, which the sample timestamp reuses. The filters are copied from the
            // evaluation.
            var userInput = new UserInputDTM()
            {
                Type = type,
                Name = name,
                Value = value,
                Filters = eval.Filters.ToList(),
                ConfirmedAttack = true,
                Effective = false,
                Time = DateTime.UtcNow
            };

            // The sample is flagged as blocked and carries a stack trace from the provider.
            var sample = new ProtectRuleSampleDTM()
            {
                Input = userInput,
                Blocked = true, // this is what we want - this sample has been blocked
                Stack = _stackTraceProvider.GenerateProtectStackTrace(), // this should be the same as if it was BLOCK_AT_ENTRY
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            // The blocked input is never saved on ProtectContext, because Evaluate throws before
            // the Scan helper can save it. OnRequestEnd therefore does not report it a second time
            // as ineffective.
            _protectLogs.LogSuccessfulAttack(rule.Id, sample.Input, RuleAttackResult.ATTACK_BLOCKED);
            _sampleRecorder.RecordSample(context, rule.Id, sample, RuleAttackResult.ATTACK_BLOCKED, true);
        }

        /// <summary>
        /// Reports the saved inputs for each input-tracing rule, then lets the request-listening
        /// rules react to the end of the request. The finally block clears the ProtectContext on
        /// every exit path, including a rethrown block.
        /// </summary>
        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            if (!_enabled)
            {
                return;
            }

            // A null request or ProtectContext returns before anything is reported or cleared.
            var protectCtx = request?.ProtectContext;

            if (protectCtx == null)
            {
                return;
            }

            try
            {
                // This loop sits outside the inner try. An exception here skips the
                // request-listening end hooks, but the finally block still clears the context.
                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    var inputs = protectCtx.GetInputs(rule.Id);
                    SendIneffectiveConfirmedAttacks(request, rule, inputs);
                }


                try
                {
                    //allow each enabled rule to react to the request end
                    for (var i = 0; i < _enabledRequestListeningRules.Count; i++)
                    {
                        var rule = _enabledRequestListeningRules[i];
                        var isRuleDisabled = _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri);
                        if (isRuleDisabled)
                        {
                            LogVerbose(() => $"AttackListener.OnRequestEnd: Url exclusion - {request.Uri}");
                            continue;
                        }

                        // The try wraps the whole loop, so an error from one rule's end hook is
                        // logged and stops the remaining end hooks. An AttackBlockedException is
                        // rethrown.
                        rule.OnRequestEnd(request, response);
                    }
                }
                catch (AttackBlockedException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    LogError($"{nameof(AttackListener)}.{nameof(OnRequestEnd)}: Unexpected error on request end: {e}");
                }
            }
            finally
            {
                // Drops every saved input for this request, whether the method returns normally or
                // throws.
                protectCtx.Clear();
            }
        }

        /// <summary>
        /// Records each saved input that is a confirmed attack but not effective, other than the
        /// querystring, and then decides about the querystring separately. Example: querystring
        /// worth watching plus a confirmed, effective parameter value records nothing. If that
        /// parameter value was not effective, it is recorded as IGNORED and so is the querystring.
        /// </summary>
        private void SendIneffectiveConfirmedAttacks(RequestContext context, IInputTracingProtectRule rule, List<UserInputDTM> inputs)
        {
            UserInputDTM queryStringInput = null;
            var queryStringEffective = false;

            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input.Type == UserInputType.QUERYSTRING)
                {
                    // If several querystring inputs were saved, the last one is the one reported
                    // below.
                    queryStringInput = input;
                }

                // Worth-watching inputs are saved without ConfirmedAttack, so only matched
                // signatures can be reported here.
                var isConfirmedIneffectiveAttack =
                    input.ConfirmedAttack
                    && input.Effective == false
                    && input.Type != UserInputType.QUERYSTRING;

                // Once any confirmed, effective parameter name or value appears, this flag stays
                // true for the rest of the list and the querystring sample is not sent.
                queryStringEffective |= (input.Type == UserInputType.PARAMETER_NAME || input.Type == UserInputType.PARAMETER_VALUE) && input.ConfirmedAttack && input.Effective;

                if (isConfirmedIneffectiveAttack)
                {
                    // ConfirmedAttack is always true at this point, so the result depends only on
                    // the rule id.
                    var sampleResult = DetermineIneffectiveAttackResult(rule.Id, input.ConfirmedAttack);
                    var dtm = new ProtectRuleSampleDTM()
                    {
                        Input = input,
                        Timestamp = new ProtectRuleSampleTimestamp(input.Time)
                    };

                    _sampleRecorder.RecordSample(context, rule.Id, dtm, sampleResult, true);
                }
            }

            // only send fqs if there were no effective parameter inputs
            var shouldSendIneffectiveFqs = queryStringInput != null && !queryStringEffective;

            if (shouldSendIneffectiveFqs)
            {
                var sampleDtm = new ProtectRuleSampleDTM()
                {
                    Input = queryStringInput,
                    Timestamp = new ProtectRuleSampleTimestamp(queryStringInput.Time)
                };

                // The querystring is recorded as IGNORED whether it was saved as a confirmed match
                // or only as worth watching.
                _sampleRecorder.RecordSample(context, rule.Id, sampleDtm, RuleAttackResult.IGNORED, true);
            }
        }

        /// <summary>
        /// Returns UNDETERMINED only for a confirmed input under the rule id "unsafe-file-upload",
        /// and IGNORED in every other case.
        /// </summary>
        private RuleAttackResult DetermineIneffectiveAttackResult(string ruleId, bool inputConfirmedAttack)
        {
            if (inputConfirmedAttack && ruleId == "unsafe-file-upload")
            {
                return RuleAttackResult.UNDETERMINED;
            }

            return RuleAttackResult.IGNORED;
        }

        /// <summary>
        /// Scans one parsed body field with each BODY rule that is neither URL-excluded nor
        /// body-excluded for this URI. Nothing is caught here, so rule errors and blocks both
        /// propagate to the caller.
        /// </summary>
        public void OnBodyInputReceived([NotNull]RequestContext request, BodyParsingInput input)
        {
            if (!_enabled)
            {
                return;
            }

            for (var i = 0; i < _enabledInputTracingRules.Count; i++)
            {
                var rule = _enabledInputTracingRules[i];

                var shouldScanBodyInputs = rule.AppliesToInputType(UserInputType.BODY);
                if (!shouldScanBodyInputs)
                {
                    continue;
                }

                // The URL check runs first, so a URL-excluded rule never reaches the
                // body-exclusion lookup.
                var isRuleDisabled = _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri);

                if (isRuleDisabled)
                {
                    LogVerbose(()=>$"AttackListener.OnBodyInputReceived: Url exclusion: {input.Value}, Uri: {request.Uri}, field: {input.Name}");
                    continue;
                }

                var isBodyExclusion = isRuleDisabled ||
                    _exclusionManager.IsBodyExclusion(ExclusionMode.Protect, rule.Id, request.Uri);

                if (isBodyExclusion)
                {
                    LogVerbose(()=>$"AttackListener.OnBodyInputReceived: Body exclusion: {input.Value}, Uri: {request.Uri}, field: {input.Name}");
                    continue;
                }

                // The request is passed twice: the first argument is used to save the input, and
                // the second to read the content type.
                ScanBodyInput(request, rule, input, request);
            }
        }

        /// <summary>
        /// The cookie name is both the input name and the evaluated text. The saved input also
        /// keeps the trimmed cookie value, so a match on a name still records what the cookie held.
        /// </summary>
        private void ScanCookieName(RequestContext request, IInputTracingProtectRule rule, NameValuePair cookie)
        {
            var cookieName= cookie.name;
            var cookieValue = cookie.value;

            // Built only for matched or worth-watching results, so no input object is created for
            // DONT_CARE.
            UserInputDTM BuildCookie()  => new UserInputDTM
            {
                Name = cookieName,
                Value = cookieValue?.Trim(),
                Type = UserInputType.COOKIE_NAME,
            };

            var eval = Evaluate(UserInputType.COOKIE_NAME, cookieName, cookieName, rule);
            if (eval == null)
            {
                return;
            }

            // DONT_CARE only logs. A match saves a confirmed input with the rule's filters,
            // WORTH_WATCHING saves an unconfirmed one, and any other result does nothing.
            switch (eval.Result)
            {
                default:
                    break;

                // Names under MinimumAttackLength land here, because Evaluate gives them the
                // ignored result.
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    // Send!!!!
                    var dtm = BuildCookie();
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildCookie();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// The untrimmed URI is evaluated with no name. The saved input holds the trimmed URI and
        /// leaves Name unset.
        /// </summary>
        private void ScanUri(RequestContext request, IInputTracingProtectRule rule, string uri)
        {
            UserInputDTM BuildUri() => new UserInputDTM
            {
                Value = uri.Trim(),
                Type = UserInputType.URI,
            };

            var eval = Evaluate(UserInputType.URI, null, uri, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uri);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uri);
                    // Send!!!!
                    var dtm = BuildUri();
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uri);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildUri();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// The raw querystring is scanned as one input, while individual parameters arrive
        /// separately through OnParameterResolved. SendIneffectiveConfirmedAttacks weighs the two
        /// against each other at request end.
        /// </summary>
        private void ScanQueryString(RequestContext request, IInputTracingProtectRule rule, string qs)
        {
            UserInputDTM BuildQueryString() => new UserInputDTM
            {
                Value = qs.Trim(),
                Type = UserInputType.QUERYSTRING,
            };

            var eval = Evaluate(UserInputType.QUERYSTRING, null, qs, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, qs);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, qs);
                    // Send!!!!
                    var dtm = BuildQueryString();
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, qs);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildQueryString();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// The header name is both the name given to the rule and the saved input's name, and the
        /// value is saved trimmed.
        /// </summary>
        private void ScanHeader(RequestContext request, IInputTracingProtectRule rule, string headerName, string headerValue)
        {
            UserInputDTM BuildHeader() => new UserInputDTM
            {
                Name = headerName,
                Value = headerValue?.Trim(),
                Type = UserInputType.HEADER_VALUE
            };
            var eval = Evaluate(UserInputType.HEADER_VALUE, headerName, headerValue, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.HEADER_VALUE, headerName, headerValue);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.HEADER_VALUE, headerName, headerValue);
                    // Send!!!!
                    var dtm = BuildHeader();
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.HEADER_VALUE, headerName, headerValue);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildHeader();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// The name itself is evaluated, and the value passed in is stored trimmed next to it. For
        /// a=b, the saved input has name a and value b, and only a was evaluated.
        /// </summary>
        private void ScanParameterName(RequestContext request, IInputTracingProtectRule rule, string parameterName, string parameterValue)
        {
            UserInputDTM BuildParameterName() => new UserInputDTM
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_NAME
            };
            var eval = Evaluate(UserInputType.PARAMETER_NAME, parameterName, parameterName, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    // Send!!!!
                    var dtm = BuildParameterName();
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildParameterName();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// The file name fills both Name and Value. Unlike the other helpers, it is stored
        /// untrimmed.
        /// </summary>
        private void ScanMultipartName(RequestContext request, IInputTracingProtectRule rule, string multipartName)
        {
            UserInputDTM BuildMultipartName() => new UserInputDTM
            {
                Name = multipartName,
                Value = multipartName,
                Type = UserInputType.MULTI_PART_FILE_NAME
            };
            var eval = Evaluate(UserInputType.MULTI_PART_FILE_NAME, multipartName, multipartName, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.MULTI_PART_FILE_NAME, multipartName, multipartName);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.MULTI_PART_FILE_NAME, multipartName, multipartName);
                    // Send!!!!
                    var dtm = BuildMultipartName();
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.MULTI_PART_FILE_NAME, multipartName, multipartName);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildMultipartName();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// Only a confirmed match copies the document type and path onto the saved input. A
        /// worth-watching value is saved without them.
        /// </summary>
        private void ScanParameterValue(RequestContext request, IInputTracingProtectRule rule, string parameterName, string parameterValue, UserInputDocumentType documentType, string documentPath)
        {
            UserInputDTM BuildParameterValue() => new UserInputDTM
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_VALUE,
            };
            var eval = Evaluate(UserInputType.PARAMETER_VALUE, parameterName, parameterValue, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    // Send!!!!
                    var dtm = BuildParameterValue();
                    dtm.DocumentType = documentType;
                    dtm.DocumentPath = documentPath;
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildParameterValue();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// The field is always evaluated as BODY, but the saved and logged input may be relabeled
        /// XML or JSON from the request's content type.
        /// </summary>
        private void ScanBodyInput(RequestContext requestContext, IInputTracingProtectRule rule, BodyParsingInput bodyInput, RequestContext request)
        {
            UserInputDTM BuildBodyInput()
            {
                var result = new UserInputDTM
                {
                    Name = bodyInput.Name,
                    Value = bodyInput.Value?.Trim(),
                    Type = UserInputType.BODY
                };

                // update type if we know xml or json
                var contentType = request.ContentType;
                // The test is a case-sensitive substring search with xml checked first.
                // "application/json" becomes JSON, "text/xml" becomes XML, a type containing both
                // words becomes XML, and "Application/JSON" stays BODY.
                if (!string.IsNullOrEmpty(contentType))
                {
                    if (contentType.Contains("xml"))
                    {
                        result.Type = UserInputType.XML;
                    }
                    else if(contentType.Contains("json"))
                    {
                        result.Type = UserInputType.JSON;
                    }
                }
                return result;
            }

            var eval = Evaluate(UserInputType.BODY, bodyInput.Name, bodyInput.Value, rule);
            if (eval == null)
            {
                return;
            }

            UserInputDTM dtm;

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:

                    // Unlike the other helpers, the DONT_CARE branch also builds the input, so the
                    // no-match log carries the relabeled type and the trimmed value.
                    dtm = BuildBodyInput();
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, dtm.Type, dtm.Name, dtm.Value);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:

                    dtm = BuildBodyInput();
                    dtm.ConfirmedAttack = true;
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, dtm.Type, dtm.Name, dtm.Value);
                    // Send!!!!
                    requestContext.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:

                    dtm = BuildBodyInput();
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, dtm.Type, dtm.Name, dtm.Value);
                    // Hold onto this in case we need to filter in the future
                    requestContext.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        /// <summary>
        /// The cookie value is evaluated with the cookie name attached. A null or short value
        /// returns the ignored result, although OnRequestStart already skips empty values.
        /// </summary>
        private void ScanCookieValue(RequestContext request, IInputTracingProtectRule rule, NameValuePair cookie)
        {
            var cookieName = cookie.name;
            var cookieValue = cookie.value;

            UserInputDTM BuildCookie() => new UserInputDTM
            {
                Name = cookieName,
                Value = cookieValue?.Trim(),
                Type = UserInputType.COOKIE_VALUE,
            };

            var eval = Evaluate(UserInputType.COOKIE_VALUE, cookieName, cookieValue, rule);
            if (eval == null)
            {
                return;
            }

            UserInputDTM dtm;

            switch (eval.Result)
            {
                default:
                    break;

                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    break;

                // Works like the name helper, except the input type is COOKIE_VALUE and the
                // evaluated text is the value.
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    // Send!!!!
                    dtm = BuildCookie();
                    dtm.ConfirmedAttack = true;
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    // Hold onto this in case we need to filter in the future
                    dtm = BuildCookie();
                    request.ProtectContext.SaveInput(rule.Id, dtm, eval.Filters);
                    break;
            }
        }

        #endregion
    }
}
