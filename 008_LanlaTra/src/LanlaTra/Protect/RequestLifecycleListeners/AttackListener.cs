/*
 * Runs the enabled Protect rules over each HTTP request's inputs and reports what they find.
 * Configure picks the input-tracing and request-listening rules whose ids the application settings
 * list with a mode other than OFF, and sets the flag that every request hook checks first.
 * OnRequestStart and OnBodyInputReceived send URI, querystring, cookie, header and body inputs
 * through Evaluate, which asks the analysis cache before the rule. The Scan methods log each
 * result and save matched or worth-watching inputs to the request's ProtectContext. OnRequestEnd
 * reads those inputs back per rule, records samples, queues probe analysis, calls
 * request-listening rules and clears the context.
 */
using Antlr4.Runtime.Misc;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Probes;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.StructuredDataParsing;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// One instance holds the per-application rule selection made by Configure and reuses it for
    /// every request it is handed; per-request state lives only in each RequestData's
    /// ProtectContext, not in fields here.
    /// </summary>
    public class AttackListener : IAttackListener
    {
        /// <summary>
        /// Starts false by default, so every request hook returns at once until Configure has run
        /// and found at least one enabled rule; this also keeps the rule-list fields from being
        /// read while they are still null.
        /// </summary>
        private bool _enabled;
        private readonly IRequestContext _requestContext;
        private readonly ProtectRuleCollection _ruleCollection;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IExclusionManager _exclusionManager;
        private readonly IAnalysisCache _analysisCache;
        private readonly IHttpUtility _httpUtility;
        private readonly SafeHeaderChecker _safeHeaderChecker;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProbeAnalysisQueue _probeAnalysisQueue;

        /// <summary>
        /// Filled by Configure as a subset of the rule collection's input-tracing rules;
        /// OnRequestStart, OnBodyInputReceived and OnRequestEnd all iterate it, so it must be
        /// assigned before _enabled becomes true.
        /// </summary>
        private List<IInputTracingProtectRule> _enabledInputTracingRules;
        /// <summary>
        /// Rules that take whole-request callbacks instead of individual inputs; each gets
        /// OnRequestStart and OnRequestEnd unless a URL exclusion disables it for the request's
        /// Uri.
        /// </summary>
        private List<IRequestListeningProtectRule> _enabledRequestListeningRules;

        private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(AttackListener));
        /// <summary>
        /// Shared DONT_CARE result that Evaluate substitutes when a rule returns null, so the Scan
        /// methods can always read eval.Result; the same instance can end up stored in the analysis
        /// cache for many values.
        /// </summary>
        private static readonly InputEvaluation _ignored = new InputEvaluation(EvaluationResult.DONT_CARE);

        public AttackListener(Common.Configurations.IConfiguration config,
            ProtectRuleCollection ruleCollection,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IProtectLogsManager protectLogs,
            IExclusionManager exclusionManager,
            IAnalysisCache analysisCache,
            IHttpUtility httpUtility,
            IStackTraceProvider stackTraceProvider,
            IProbeAnalysisQueue probeAnalysisQueue)
        {
            // Only the rule collection is kept here; which of its rules run is decided later in
            // Configure, not at construction.
            _ruleCollection = ruleCollection;

            _requestContext = requestContext;

            _stackTraceProvider = stackTraceProvider;

            _sampleRecorder = sampleRecorder;

            _analysisCache = analysisCache;

            // When the config flag is false the injected cache is discarded and replaced with
            // DisabledAnalysisCache, so Evaluate keeps the same lookup-then-save path without
            // branching on the setting.
            if (!config.GetBoolValue("protect.analysis_cache.enable"))
            {
                Logger.Info(() => "Protect analysis cache is disabled.");
                _analysisCache = new DisabledAnalysisCache();
            }

            _httpUtility = httpUtility;

            _exclusionManager = exclusionManager;

            _protectLogs = protectLogs;

            _probeAnalysisQueue = probeAnalysisQueue;

            // Built here rather than injected, so every listener instance has its own checker for
            // the safe-header skip in OnRequestStart.
            _safeHeaderChecker = new SafeHeaderChecker();
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            //Not enabled.
        }

        /// <summary>
        /// Can be called again with new settings; each call replaces both rule lists and recomputes
        /// _enabled, so a later call with no rules turns the listener off.
        /// </summary>
        public void Configure(ProtectSettings protectSettings, [NotNull] AppProtectSettings appSettings)
        {
            // The null-conditional means a null appSettings falls into the else branch the same
            // way as settings with no rule list.
            IList<ProtectionRule> protectionRules = appSettings?.ProtectionRules;

            if (protectionRules != null)
            {
                // A rule is kept when any entry in the settings has the same Id and a mode other
                // than OFF. For example, settings with one entry for id "x" in OFF mode and one
                // for id "y" in another mode keep only the rules whose Id is "y"; rules with no
                // matching entry are dropped.
                _enabledInputTracingRules = _ruleCollection.InputTracingRules.Where(r => appSettings.ProtectionRules.Any(pr =>
                    pr.Id == r.Id && pr.Mode != RuleMode.OFF)).ToList();

                _enabledRequestListeningRules = _ruleCollection.RequestListeningRules.Where(r => appSettings.ProtectionRules.Any(pr =>
                    pr.Id == r.Id && pr.Mode != RuleMode.OFF)).ToList();

                // Listening stays on if either list has a rule, since request-listening rules
                // still need the start and end callbacks even when nothing traces inputs.
                _enabled = _enabledInputTracingRules.Count > 0 || _enabledRequestListeningRules.Count > 0;
            }
            else
            {
                // Missing settings leave both lists empty rather than null, so the loops in the
                // request hooks stay valid even if _enabled were later read as true.
                Logger.Warn("Configure: Did not have protect settings.  Rules will be disabled");
                _enabledInputTracingRules = new List<IInputTracingProtectRule>();
                _enabledRequestListeningRules = new ArrayList<IRequestListeningProtectRule>();
                _enabled = false;
            }
        }

        /// <summary>
        /// Runs request-listening rules first, then works out which input-tracing rules apply to
        /// this URI and scans URI, querystring, cookies and headers with each of them. Results
        /// reach OnRequestEnd only through request.ProtectContext.
        /// </summary>
        public void OnRequestStart([NotNull] RequestData request)
        {
            if (!_enabled)
            {
                return;
            }

            var uri = request.Uri;
            var qs = request.QueryString;
            Logger.Trace(() => "AttackListener.OnRequestStart: Uri: " + uri + ", qs: " + qs);

            // The three exclusion flags are read once per request so the per-input loops below can
            // skip the detailed exclusion lookups entirely when no exclusion of that kind exists.
            bool hasQueryExclusions = _exclusionManager.HasQuerystringExclusions(ExclusionMode.Protect);
            bool hasCookieExclusions = _exclusionManager.HasCookieExclusions(ExclusionMode.Protect);
            bool hasHeaderExclusions = _exclusionManager.HasHeaderExclusions(ExclusionMode.Protect);

            for (int i = 0; i < _enabledRequestListeningRules.Count; i++)
            {
                var rule = _enabledRequestListeningRules[i];

                // A URL exclusion for a rule's id disables that rule for the whole request;
                // OnRequestEnd repeats the same check so a rule skipped here is also skipped
                // there.
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri))
                {
                    Logger.Trace(() => "OnRequestStart: Not inspecting request listening " + rule.Id + " rule for " + uri + " due to URL exclusion");
                    continue;
                }

                rule.OnRequestStart(request);
            }

            // Holds the input-tracing rules that survive the URL exclusion check; both the
            // cookie/URI/querystring loop and the header loop below iterate only these.
            var aggregatedRawInputs = new List<IInputTracingProtectRule>();
            for (int i = 0; i < _enabledInputTracingRules.Count; i++)
            {
                var rule = _enabledInputTracingRules[i];
                var ruleId = rule.Id;

                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId, uri))
                {
                    Logger.Trace(() => "OnRequestStart: Not inspecting input tracing " + ruleId + " rule for " + uri + " due to URL exclusion");
                    continue;
                }

                aggregatedRawInputs.Add(rule);
            }

            // With no applicable input-tracing rule the method returns before parsing the Cookie
            // header or walking the headers, so no Evaluate calls happen for this request.
            if (aggregatedRawInputs.Count == 0)
            {
                return;
            }

            // Cookies are parsed once and shared by every rule; a null parse result becomes an
            // empty list so the cookie loops simply do nothing.
            var parsedCookies = _httpUtility.ParseCookieHeader(request.GetHeaderValue("Cookie")) ?? new List<NameValuePair>();

            for (int j = 0; j < aggregatedRawInputs.Count; j++)
            {
                var rule = aggregatedRawInputs[j];
                var ruleId = rule.Id;

                // Each input kind is scanned only when the rule declares it applies to that
                // UserInputType, so a rule that only covers headers never sees the URI or cookies.
                if (rule.AppliesToInputType(UserInputType.URI))
                {
                    ScanUri(request, rule, uri);
                }

                // An empty or null querystring is never evaluated, which also means
                // GetQueryStringUserInput can call Trim without a null check.
                if (!string.IsNullOrEmpty(qs))
                {
                    if (rule.AppliesToInputType(UserInputType.QUERYSTRING))
                    {
                        // The detailed exclusion lookup runs only when the flag says querystring
                        // exclusions exist; otherwise the short-circuit goes straight to scanning.
                        if (!hasQueryExclusions || !_exclusionManager.IsQuerystringExclusion(ExclusionMode.Protect, ruleId, uri))
                        {
                            ScanQueryString(request, rule, qs);
                        }
                        else
                        {
                            Logger.Trace(() => "OnRequestStart: Ignoring querystring for " + ruleId + " on " + uri + " due to Input exclusion");
                        }
                    }
                }

                bool applicableCookieName = rule.AppliesToInputType(UserInputType.COOKIE_NAME);
                var applicableCookieValue = rule.AppliesToInputType(UserInputType.COOKIE_VALUE);

                if (applicableCookieName)
                {

                    foreach (var cookie in parsedCookies)
                    {
                        // Cookies without a name are skipped for name scanning only; the value
                        // loop below still considers them if they have a value.
                        if (string.IsNullOrEmpty(cookie.name))
                        {
                            continue;
                        }

                        // Cookie exclusions are looked up by cookie name for both the name scan
                        // here and the value scan below, so excluding a cookie silences both for
                        // that rule.
                        if (!hasCookieExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.name))
                        {
                            ScanCookieName(request, rule, cookie);
                        }
                        else
                        {
                            Logger.Trace(() => "OnRequestStart: Ignoring cookie names for " + ruleId + " on " + uri + " due to Input exclusion");
                        }

                    }
                }

                if (applicableCookieValue)
                {
                    foreach (var cookie in parsedCookies)
                    {
                        // Empty cookie values are not evaluated, so a cookie such as "a=" reaches
                        // ScanCookieName but not ScanCookieValue.
                        if (string.IsNullOrEmpty(cookie.value))
                        {
                            continue;
                        }

                        if (!hasCookieExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.name))
                        {
                            ScanCookieValue(request, rule, cookie);
                        }
                        else
                        {
                            Logger.Trace(() => "OnRequestStart: Ignoring cookie values for " + ruleId + " on " + uri + " due to Input exclusion");
                        }
                    }
                }
            }

            //Headers
            foreach (var header in request.Headers)
            {
                var headerName = header.Key;
                // The Cookie header is skipped by a case-insensitive comparison because its
                // contents were already scanned piece by piece as cookie names and values above.
                if (string.Compare("Cookie", headerName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    continue;
                }

                // The value is fetched by name rather than taken from the header entry, so
                // whatever GetHeaderValue returns for that name is what gets scanned.
                var headerValue = request.GetHeaderValue(headerName);
                //Safe Headers are basically known to not be malicious.
                if (_safeHeaderChecker.IsSafeHeaderValue(headerName, headerValue))
                {
                    continue;
                }

                // The loops are nested headers-outside, rules-inside, so the Cookie and
                // safe-header checks run once per header rather than once per rule.
                for (int j = 0; j < aggregatedRawInputs.Count; j++)
                {
                    var rule = aggregatedRawInputs[j];
                    var ruleId = rule.Id;

                    if (!rule.AppliesToInputType(UserInputType.HEADER))
                    {
                        continue;
                    }

                    // An empty header value is skipped per rule, so a header with no value never
                    // reaches Evaluate or the header exclusion lookup.
                    if (string.IsNullOrEmpty(headerValue))
                    {
                        continue;
                    }

                    if (!hasHeaderExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.HEADER, headerName))
                    {
                        ScanHeader(request, rule, headerName, headerValue);
                    }
                    else
                    {
                        Logger.Trace(() => "OnRequestStart: Ignoring header for " + ruleId + " on " + uri + " due to Input exclusion");
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every Scan method: returns a cached result when one exists for this value and
        /// rule id, otherwise runs the rule and usually caches what it returns. The cache key is
        /// the value and rule id only, so the same text seen as a header and later as a cookie
        /// value reuses the first result regardless of type or name.
        /// </summary>
        private InputEvaluation Evaluate(UserInputType type, string name, string value, IInputTracingProtectRule rule)
        {
            var ruleId = rule.Id;

            // ### Check analysis cache first for any previous results
            var eval = _analysisCache.GetCachedResultFor(value, ruleId);
            // A cache hit skips trait computation and the rule call entirely, and the Scan methods
            // then log and save exactly as they would for a fresh result.
            if (eval != null)
            {
                Logger.Trace(() => $"{ruleId} - cached result for {type} name: {name}, value: {value}.  Result: {eval?.Result}");
            }
            else
            {
                // Traits are computed from the value alone and handed to the rule, so rules need
                // not derive them themselves.
                InputTraits traits = ProtectHelper.GetCommonTraits(value);
                // A null from the rule becomes the shared DONT_CARE instance, so callers never
                // have to handle a null evaluation.
                eval = rule.EvaluateInput(type, name, value, traits) ?? _ignored;
                // HANDLED_BY_RULE results are not traced here; the Scan methods also return for
                // that result through their default case without logging or saving.
                if (eval.Result != EvaluationResult.HANDLED_BY_RULE)
                {
                    Logger.Trace(() => $"{ruleId} - evaluated {type} name: {name}, value: {value}.  Result: {eval?.Result.ToString() ?? "null"}");

                }
                // Values of known framework fields are evaluated each time but never cached, since
                // their values are treated as dynamic; every other result, including DONT_CARE, is
                // saved.
                if (!IsKnownDynamicInput(type, name))
                {
                    _analysisCache.SaveResult(value, ruleId, eval);
                }
            }

            return eval;
        }

        /// <summary>
        /// True only for a parameter value whose name AspNetUtil reports as a framework field;
        /// every other type and name combination returns false and is cacheable.
        /// </summary>
        private static bool IsKnownDynamicInput(UserInputType type, string name)
        {
            if (type == UserInputType.PARAMETER_VALUE &&
                AspNetUtil.IsAspNetFrameworkField(name))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads back what the Scan methods saved during the request: for each input-tracing rule
        /// it records samples for ineffective confirmed attacks and queues confirmed inputs for
        /// probe analysis, then gives request-listening rules their end callback. The context is
        /// cleared on every path past the null check.
        /// </summary>
        public void OnRequestEnd(RequestData request, ResponseDefinition response)
        {
            if (!_enabled)
            {
                return;
            }

            // Both a null request and a request without a ProtectContext end here before the try,
            // so the finally's Clear only runs with a non-null context.
            var protectContext = request?.ProtectContext;
            if (protectContext == null)
            {
                return;
            }

            try
            {
                // Declared outside the rule loop so the stack trace is generated at most once per
                // request and the same instance is shared by every queued probe item.
                IReadOnlyList<ProtectionRuleSampleStackTraceElement> sampleStackTrace = null;

                for (int i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];

                    // Returns the inputs saved under this rule's id by the Scan methods;
                    // SendIneffectiveConfirmedAttacks indexes into it directly.
                    List<UserInputDTM> foundInputs = protectContext.GetInputs(rule.Id);

                    SendIneffectiveConfirmedAttacks(request, rule, foundInputs);

                    var probeAnalysisRule = rule as IProbeAnalysisProtectRule;
                    if (probeAnalysisRule != null)
                    {
                        // The request snapshot is built once per probe-analysis rule before
                        // looking at its inputs, so it exists even when none of them is a
                        // confirmed attack. If Headers or Parameters held duplicate keys,
                        // ToDictionary would throw and the generic catch below would log it and
                        // stop the remaining loops for this request.
                        var httpRequest = new HttpRequestDTM
                        {
                            Uri = request.Uri,
                            NormalizedUri = Common.Utilities.UrlUtil.NormalizeURI(request.Uri),
                            Protocol = request.Protocol,
                            Port = request.Port,
                            Method = request.Method,
                            Version = request.Version,
                            Querystring = request.QueryString,
                            Headers = request.Headers.ToDictionary(h => h.Key, h => h.Value),
                            Parameters = request.Parameters.ToDictionary(p => p.Key, p => p.Value),
                            Body = request.Body
                        };

                        foreach (var foundInput in foundInputs)
                        {
                            // Only confirmed attacks are queued; worth-watching inputs saved by
                            // the Scan methods never reach the probe queue.
                            if (!foundInput.ConfirmedAttack)
                            {
                                continue;
                            }

                            // The trace is taken lazily, only once a confirmed input is found, so
                            // requests without one never pay for stack capture.
                            if (sampleStackTrace == null)
                            {
                                sampleStackTrace = _stackTraceProvider.GenerateProtectStackTrace();
                            }

                            _probeAnalysisQueue.Enqueue(new ProbeAnalysisInformation
                            {
                                Input = foundInput,
                                Rule = probeAnalysisRule,
                                Request = httpRequest,
                                ContentType = request.ContentType,
                                Stack = sampleStackTrace
                            });
                        }
                    }
                }

                for (int i = 0; i < _enabledRequestListeningRules.Count; i++)
                {
                    var rule = _enabledRequestListeningRules[i];

                    // Same URL exclusion as in OnRequestStart, evaluated again with the request's
                    // Uri, so a rule excluded at the start also gets no end callback.
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri))
                    {
                        Logger.Trace(() => "OnRequestEnd: Url exclusion - " + request.Uri);
                        continue;
                    }

                    rule.OnRequestEnd(request, response);
                }
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "OnRequestEnd: Unexpected error on request end.");
            }
            finally
            {
                // Clearing in finally means inputs saved for this request are dropped after every
                // outcome, whether completed, blocked or failed.
                protectContext.Clear();
            }
        }

        /// <summary>
        /// Records one sample per confirmed but ineffective non-querystring input, then at most one
        /// querystring sample. For inputs [QUERYSTRING, PARAMETER_VALUE confirmed and effective]
        /// nothing is recorded; for [QUERYSTRING, HEADER confirmed and not effective] the header
        /// gets a sample with the rule-specific result and the querystring gets an Ineffective one.
        /// </summary>
        private void SendIneffectiveConfirmedAttacks(RequestData data, IInputTracingProtectRule rule, List<UserInputDTM> inputs)
        {
            UserInputDTM queryStringInput = null;

            //Determine if an attack was already seen as an effective parameter attack
            var effectiveParameterAttack = false;
            for (int i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                // If several querystring inputs are present, the last one in the list is the one
                // kept.
                if (input.Type == UserInputType.QUERYSTRING)
                {
                    queryStringInput = input;
                }

                // Once any parameter name or value input is both confirmed and effective the flag
                // stays true for the rest of the loop, which suppresses the querystring sample
                // after it.
                effectiveParameterAttack |= (input.Type == UserInputType.PARAMETER_NAME ||
                    input.Type == UserInputType.PARAMETER_VALUE) &&
                    input.ConfirmedAttack && input.Effective;

                // Effective inputs and unconfirmed (worth-watching) inputs are not recorded here;
                // querystring inputs are handled only after the loop.
                if (input.ConfirmedAttack && !input.Effective && input.Type != UserInputType.QUERYSTRING)
                {
                    var ruleResult = DetermineIneffectiveAttackResult(rule.Id, input.ConfirmedAttack);
                    var ineffectiveSample = new ProtectRuleSampleDTM
                    {
                        Input = input,
                        Timestamp = new ProtectRuleSampleTimestamp(input.Time),
                    };

                    _sampleRecorder.RecordSample(data, rule.Id, ineffectiveSample, ruleResult, true);
                }
            }

            // The querystring sample is written whether or not that input was a confirmed attack,
            // since ScanQueryString saves worth-watching querystrings too; it is always marked
            // Ineffective.
            if (queryStringInput != null && !effectiveParameterAttack)
            {
                var queryStringSample = new ProtectRuleSampleDTM
                {
                    Input = queryStringInput,
                    Timestamp = new ProtectRuleSampleTimestamp(queryStringInput.Time),
                };

                _sampleRecorder.RecordSample(data, rule.Id, queryStringSample, RuleAttackResult.Ineffective, true);
            }
        }

        /// <summary>
        /// Maps a confirmed ineffective attack to a sample result: the rule id "unsafe-file-upload"
        /// yields Suspicious, compared with ordinal string equality, and every other case yields
        /// Ineffective.
        /// </summary>
        private RuleAttackResult DetermineIneffectiveAttackResult(string ruleId, bool inputConfirmedAttack)
        {
            if (inputConfirmedAttack)
            {
                if (ruleId == "unsafe-file-upload")
                {
                    return RuleAttackResult.Suspicious;
                }
                return RuleAttackResult.Ineffective;
            }

            return RuleAttackResult.Ineffective;
        }

        /// <summary>
        /// Called for each parsed piece of a request body; applies every enabled input-tracing rule
        /// that covers BODY and is not excluded for this Uri, saving results to the same
        /// ProtectContext that OnRequestEnd reads.
        /// </summary>
        public void OnBodyInputReceived([NotNull] RequestData request, StructuredDataInputPart input)
        {
            if (!_enabled)
            {
                return;
            }

            for (int j = 0; j < _enabledInputTracingRules.Count; j++)
            {
                var rule = _enabledInputTracingRules[j];

                // The rule is filtered on BODY, while ScanBodyInput evaluates with the part's own
                // Type, so a rule covering BODY sees every body part type.
                if (!rule.AppliesToInputType(UserInputType.BODY))
                {
                    continue;
                }

                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri))
                {
                    Logger.Trace(() => "OnBodyInputReceived: Url exclusion: " + input.Value + ", Uri: " + request.Uri + ", field: " + input.Name);
                    continue;
                }

                // Body exclusions are checked per rule against the request Uri, so one exclusion
                // stops all body parts of that request for that rule.
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri) ||
                    _exclusionManager.IsBodyExclusion(ExclusionMode.Protect, rule.Id, request.Uri))
                {
                    Logger.Trace(() => "OnBodyInputReceived: Body exclusion: " + input.Value + ", Uri: " + request.Uri + ", field: " + input.Name);
                    continue;
                }

                ScanBodyInput(request, rule, input);
            }
        }

        /// <summary>
        /// Scan a cookie name for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition.  Used to get the id sent in the event</param>
        /// <param name="cookie">the cookie which was detected.  Passed as a name value pair</param>
        private void ScanCookieName(RequestData request, IInputTracingProtectRule rule, NameValuePair cookie)
        {
            // The cookie value is carried along only for logging and the saved input; evaluation
            // below looks at the name alone.
            var cookieName = cookie.name;
            var cookieValue = cookie.value;
            var ruleId = rule.Id;

            // The name is passed as both name and value, so the analysis cache is keyed by the
            // cookie name for this check.
            var eval = Evaluate(UserInputType.COOKIE_NAME, cookieName, cookieName, rule);

            // The same pattern holds in every Scan method: matches and worth-watching results are
            // logged and fall through to be saved, DONT_CARE is logged and returns, and any other
            // result returns with nothing logged or saved.
            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    return;
                default:
                    return;
            }

            // Reached only for MATCHED_ATTACK_SIGNATURE or WORTH_WATCHING; both are saved, and
            // only the match is flagged as confirmed.
            var userInput = GetCookieNameUserInput(cookie);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            // Saving under the rule id is what lets OnRequestEnd find the input later through
            // GetInputs.
            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// scann a uri for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition.  Used to get the id sent in the event</param>
        /// <param name="uri">the uri which was detected</param>
        private void ScanUri(RequestData request, IInputTracingProtectRule rule, string uri)
        {
            var ruleId = rule.Id;

            // URI and querystring inputs have no name, so null is passed to Evaluate and an empty
            // string to the log calls.
            var eval = Evaluate(UserInputType.URI, null, uri, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.URI, string.Empty, uri);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.URI, string.Empty, uri);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.URI, string.Empty, uri);
                    return;
                default:
                    return;
            }

            // The saved value is the trimmed URI, while the evaluation above used it untrimmed.
            var userInput = GetUriUserInput(uri);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// scann a querystring for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition.  Used to get the id sent in the event</param>
        /// <param name="qs">the querystring which was detected</param>
        private void ScanQueryString(RequestData request, IInputTracingProtectRule rule, string qs)
        {
            var ruleId = rule.Id;

            // The whole raw querystring is evaluated as one input rather than per parameter.
            var eval = Evaluate(UserInputType.QUERYSTRING, null, qs, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.QUERYSTRING, string.Empty, qs);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.QUERYSTRING, string.Empty, qs);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.QUERYSTRING, string.Empty, qs);
                    return;
                default:
                    return; // not doing anything else with the querystring
            }

            var userInput = GetQueryStringUserInput(qs);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// Scan a header for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition.  Used to get the id sent in the event</param>
        /// <param name="headerName">the name of the detected header</param>
        /// <param name="headerValue">the value of the detected header</param>
        private void ScanHeader(RequestData request, IInputTracingProtectRule rule, string headerName, string headerValue)
        {
            var ruleId = rule.Id;

            // Each header is evaluated under its own name, but the cache key is its value, so
            // identical values in different headers share one cached result.
            var eval = Evaluate(UserInputType.HEADER, headerName, headerValue, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.HEADER, headerName, headerValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.HEADER, headerName, headerValue);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.HEADER, headerName, headerValue);
                    return; // not doing anything else with the header
                default:
                    return; // not doing anything else with the header
            }

            var userInput = GetHeaderUserInput(headerName, headerValue);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// Scan a parameter for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition.  Used to get the id sent in the event</param>
        /// <param name="parameterName">the name of the detected parameter</param>
        /// <param name="parameterValue">the value of the detected parameter</param>
        private void ScanParameterName(RequestData request, IInputTracingProtectRule rule, string parameterName, string parameterValue)
        {
            var ruleId = rule.Id;

            // As with cookie names, the parameter name is evaluated as the value, and the
            // parameter value is kept only for logging and the saved input.
            var eval = Evaluate(UserInputType.PARAMETER_NAME, parameterName, parameterName, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    return;
                default:
                    return;
            }

            var userInput = GetParameterNameUserInput(parameterName, parameterValue);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// Method to Scan multipart form name for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition to use.  Used to get the id to send in the event</param>
        /// <param name="multipartName">the name of the detected multipart form value</param>
        private void ScanMultipartName(RequestData request, IInputTracingProtectRule rule, string multipartName)
        {
            var ruleId = rule.Id;

            // The multipart name is used for name, value and both log fields, so it is the only
            // text inspected and recorded.
            var eval = Evaluate(UserInputType.MULTIPART_NAME, multipartName, multipartName, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.MULTIPART_NAME, multipartName, multipartName);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.MULTIPART_NAME, multipartName, multipartName);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.MULTIPART_NAME, multipartName, multipartName);
                    return;
                default:
                    return;
            }

            var userInput = GetMultipartNameUserInput(multipartName);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// Method to Scan multipart form value for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition to use.  Used to get the id to send in the event</param>
        /// <param name="parameterName">the name of multipart for and the name of the http parameter</param>
        /// <param name="parameterValue">the value of the multipart form value and the http parameter</param>
        /// <param name="documentType">the type of the document</param>
        /// <param name="documentPath">the path the document was saved to</param>
        private void ScanParameterValue(RequestData request, IInputTracingProtectRule rule, string parameterName, string parameterValue, UserInputDocumentType documentType, string documentPath)
        {
            var ruleId = rule.Id;

            // Because the value type is PARAMETER_VALUE, Evaluate skips caching when the name is
            // an ASP.NET framework field.
            var eval = Evaluate(UserInputType.PARAMETER_VALUE, parameterName, parameterValue, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    return;
                default:
                    return;
            }

            var userInput = GetParameterValueUserInput(parameterName, parameterValue);

            // Document type and path are attached only to confirmed matches; a worth-watching
            // parameter value is saved without them.
            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.DocumentType = documentType;
                userInput.DocumentPath = documentPath;
                userInput.ConfirmedAttack = true;
            }

            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>Scans the body input signature matches</summary>
        /// <param name="requestData">The request data.</param>
        private void ScanBodyInput(RequestData requestData, IInputTracingProtectRule rule, StructuredDataInputPart bodyInput)
        {
            var ruleId = rule.Id;

            // The body part's own Type is used here, so JSON and XML values are evaluated and
            // cached by value like any other input.
            var eval = Evaluate(bodyInput.Type, bodyInput.Name, bodyInput.Value, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    break;
                case EvaluationResult.DONT_CARE:
                    // For DONT_CARE the input DTM is built only when trace logging is on, avoiding
                    // the allocation for the common no-match case.
                    if (_protectLogs.IsTraceEnabled)
                    {
                        var userInputDTM = GetBodyUserInput(bodyInput);

                        _protectLogs.LogNoAttackSignatureMatch(ruleId, userInputDTM.Type, userInputDTM.Name, userInputDTM.Value);
                    }
                    return;
                default:
                    return; // not doing anything else
            }

            // Only matched and worth-watching body parts reach this point, and the DTM built here
            // supplies the type, name and trimmed value used in the log calls below.
            var userInput = GetBodyUserInput(bodyInput);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, userInput.Type, userInput.Name, userInput.Value);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, userInput.Type, userInput.Name, userInput.Value);
                    break;
            }

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            requestData.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// Scan a cookie value for signature matches
        /// </summary>
        /// <param name="request"></param>
        /// <param name="rule">the rule for the condition.  Used to get the id sent in the event</param>
        /// <param name="cookie">the cookie which was detected.  Passed as a name value pair</param>
        private void ScanCookieValue(RequestData request, IInputTracingProtectRule rule, NameValuePair cookie)
        {
            var cookieName = cookie.name;
            var cookieValue = cookie.value;
            var ruleId = rule.Id;

            // Unlike the name scan, the value is what gets evaluated and cached, with the cookie
            // name passed along as context.
            var eval = Evaluate(UserInputType.COOKIE_VALUE, cookieName, cookieValue, rule);

            switch (eval.Result)
            {
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(ruleId, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(ruleId, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    break;
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(ruleId, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    return;
                default:
                    return;
            }

            var userInput = GetCookieValueUserInput(cookie);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                userInput.ConfirmedAttack = true;
            }

            request.ProtectContext.SaveInput(ruleId, userInput, eval.Filters);
        }

        /// <summary>
        /// Name holds the cookie name but Value holds the trimmed cookie value, not the name that
        /// was evaluated.
        /// </summary>
        private static UserInputDTM GetCookieNameUserInput(NameValuePair cookie)
        {
            var userInput = new UserInputDTM
            {
                Name = cookie.name,
                Value = cookie.value?.Trim(),
                Type = UserInputType.COOKIE_NAME
            };

            return userInput;
        }

        private static UserInputDTM GetUriUserInput(string uri)
        {
            // Calls Trim without a null check, so the uri passed in must not be null.
            var userInput = new UserInputDTM
            {
                Value = uri.Trim(),
                Type = UserInputType.URI
            };

            return userInput;
        }

        private static UserInputDTM GetQueryStringUserInput(string qs)
        {
            // Relies on OnRequestStart having already rejected an empty or null querystring before
            // ScanQueryString runs.
            var userInput = new UserInputDTM
            {
                Value = qs.Trim(),
                Type = UserInputType.QUERYSTRING
            };
            return userInput;
        }

        private static UserInputDTM GetHeaderUserInput(string headerName, string headerValue)
        {
            // A null header value stays null instead of throwing; any other value is stored
            // trimmed.
            var userInput = new UserInputDTM
            {
                Name = headerName,
                Value = headerValue?.Trim(),
                Type = UserInputType.HEADER
            };

            return userInput;
        }

        private static UserInputDTM GetParameterNameUserInput(string parameterName, string parameterValue)
        {
            var userInput = new UserInputDTM()
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_NAME
            };
            return userInput;
        }

        private static UserInputDTM GetMultipartNameUserInput(string multipartName)
        {
            // The multipart name is stored untrimmed as both Name and Value.
            var userInput = new UserInputDTM
            {
                Name = multipartName,
                Value = multipartName,
                Type = UserInputType.MULTIPART_NAME
            };

            return userInput;
        }

        private static UserInputDTM GetParameterValueUserInput(string parameterName, string parameterValue)
        {
            var userInput = new UserInputDTM
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_VALUE
            };
            return userInput;
        }

        private static UserInputDTM GetBodyUserInput(StructuredDataInputPart bodyInput)
        {
            // Name is copied as is and only the value is trimmed; the Type is the body part's own,
            // not BODY.
            var userInput = new UserInputDTM
            {
                Name = bodyInput.Name,
                Value = bodyInput.Value?.Trim(),
                Type = bodyInput.Type
            };

            // XML_VALUE maps to XML, JSON_VALUE to JSON, and every other body input type to
            // NORMAL.
            switch (userInput.Type)
            {
                case UserInputType.XML_VALUE:
                    userInput.DocumentType = UserInputDocumentType.XML;
                    break;
                case UserInputType.JSON_VALUE:
                    userInput.DocumentType = UserInputDocumentType.JSON;
                    break;
                default:
                    userInput.DocumentType = UserInputDocumentType.NORMAL;
                    break;
            }

            return userInput;
        }

        private static UserInputDTM GetCookieValueUserInput(NameValuePair cookie)
        {
            // Stores the trimmed value, while Evaluate was given the untrimmed cookie value.
            var userInput = new UserInputDTM
            {
                Name = cookie.name,
                Value = cookie.value?.Trim(),
                Type = UserInputType.COOKIE_VALUE
            };

            return userInput;
        }
    }
}
