/*
 * Checks each request's inputs against the protect rules that the app settings turn on, and
 * collects suspicious or confirmed inputs for reporting. Configure must run first: until it does,
 * IsEnabled stays false and every entry point returns at once. OnRequestStart applies URL and
 * queue exclusions per rule, starts the request-listening rules, then scans the URI, query string,
 * cookies and headers with the remaining input-tracing rules. OnBodyInputReceived does the same
 * for each structured body part. Every Scan method goes through Evaluate and then ProcessResult,
 * which logs the outcome and saves matches into the request's ProtectContext;
 * SendIneffectiveConfirmedAttacks later turns confirmed but ineffective inputs into recorded
 * samples.
 */
using LanlaTra.Sensors.Model;
using LanlaTra.Plugins.Rasp;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Telemetry.Performance;
using LanlaTra.Utilities;
using NLog;
using DalteNo.TeamServerMessages;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Primary entry point for "attack evaluation".  Handles <see cref="IProtectRequestLifecycleListener"/>
    /// events to evaluate inputs (or other protection strategies depending on the rules).  Attacks are sent
    /// back to the Ingress API as samples
    /// </summary>
    public partial class AttackListener : IAttackListener
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AttackListener");
        /// <summary>
        /// Shared DONT_CARE evaluation that Evaluate returns when a rule's EvaluateInput yields
        /// null, so ProcessResult always receives a result to switch on.
        /// </summary>
        private static readonly InputEvaluation Ignored = new InputEvaluation(EvaluationResult.DONT_CARE);

        private readonly ProtectRuleCollection _ruleCollection;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IExclusionManager _exclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly SafeHeaderChecker _safeHeaderChecker;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProbeAnalysisQueue _probeAnalysisQueue;
        private readonly IPerformanceTracker _performanceTracker;

        /// <summary>
        /// Both rule lists are rebuilt on each Configure call and read on every request, so a
        /// reconfiguration takes effect from the next request that reads them.
        /// </summary>
        private List<Rules.IInputTracingProtectRule> _enabledInputTracingRules;
        private List<IRequestListeningProtectRule> _enabledRequestListeningRules;
        /// <summary>
        /// Worked out once in the constructor; source-size tracking only runs when both
        /// configuration flags are true.
        /// </summary>
        private readonly bool _performanceTimingsEnabled;

        /// <summary>
        /// Tells the compiler that both rule lists are non-null whenever this is true, which is why
        /// the request methods can index them right after their IsEnabled guard. It is false until
        /// Configure sets it.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_enabledInputTracingRules), nameof(_enabledRequestListeningRules))]
        private bool IsEnabled { get; set; }

        public AttackListener(
            ProtectRuleCollection ruleCollection,
            IProtectSampleRecorder sampleRecorder,
            IProtectLogsManager protectLogs,
            IExclusionManager exclusionManager,
            IHttpUtility httpUtility,
            IStackTraceProvider stackTraceProvider,
            IProbeAnalysisQueue probeAnalysisQueue,
            IPerformanceTracker performanceTracker,
            DalteNo.Configurations.IConfiguration configuration
        )
        {
            _ruleCollection = ruleCollection;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            _safeHeaderChecker = new SafeHeaderChecker();
            _stackTraceProvider = stackTraceProvider;
            _probeAnalysisQueue = probeAnalysisQueue;
            _performanceTracker = performanceTracker;

            // Both settings are read only here, so turning performance tracking on or off takes a
            // new instance.
            _performanceTimingsEnabled = configuration.GetBoolValue("protect.enable") &&
                configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // This is a no-op because it only applies to the Unified Agent case.
        }

        /// <summary>
        /// A rule from the collection is enabled when any entry in ProtectionRules has the same Id
        /// and a mode other than OFF. For example, entries {a, BLOCK} and {b, OFF} against
        /// collection rules a and b enable only a. Order follows the rule collection, and duplicate
        /// entries in the settings do not duplicate rules.
        /// </summary>
        public void Configure(ProtectSettings? protectSettings, AppProtectSettings? appSettings)
        {
            var protectionRules = appSettings?.ProtectionRules;
            if (protectionRules is not null)
            {
                _enabledInputTracingRules = _ruleCollection.InputTracingRules.Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != ProtectionMode.OFF)).ToList();
                _enabledRequestListeningRules = _ruleCollection.RequestListeningRules.Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != ProtectionMode.OFF)).ToList();

                // The listener stays active if either kind of rule survives; zero tracing rules
                // and one listening rule still gives true.
                IsEnabled = _enabledInputTracingRules.Count > 0 || _enabledRequestListeningRules.Count > 0;
            }
            else
            {
                // Reached when appSettings is null or has no ProtectionRules. The lists are
                // emptied as well, so rules from an earlier configuration stop running.
                Logger.Warn("Configure: Did not have protect settings.  Rules will be disabled");

                _enabledRequestListeningRules = new List<IRequestListeningProtectRule>();
                _enabledInputTracingRules = new List<Rules.IInputTracingProtectRule>();

                IsEnabled = false;
            }
        }

        /// <summary>
        /// This is a convenience to each rule that processes input tracing rules.  Each rule handles request start/end
        /// and each rule is responsible for filtering out specific types of user input.
        /// </summary>
        public void OnRequestStart(ProtectInfo protectInfo)
        {

            if (!IsEnabled)
            {
                return;
            }

            RequestData? request = protectInfo.RequestData;
            RequestActivity? activity = protectInfo.RequestActivity;
            string? qs = request?.QueryString;
            string? uri = request?.Uri; // e.g. /foo/bar?val=true
            Logger.Trace(() => "OnRequestStart: Uri: " + uri + ", QueryString: " + qs);

            // Read once per request, so the per-input exclusion lookups below are skipped entirely
            // when no exclusion of that kind is configured.
            bool hasQuerystringExclusions = _exclusionManager.HasQuerystringExclusions(ExclusionMode.Protect);
            bool hasCookieExclusions = _exclusionManager.HasCookieExclusions(ExclusionMode.Protect);
            bool hasHeaderExclusions = _exclusionManager.HasHeaderExclusions(ExclusionMode.Protect);

            for (int ruleIndex = 0; ruleIndex < _enabledRequestListeningRules.Count; ruleIndex++)
            {
                var rule = _enabledRequestListeningRules[ruleIndex];
                // A URL exclusion is checked first. The queue exclusion applies only when there is
                // an activity that carries a queue-name supplemental value. A rule that neither
                // excludes gets the whole ProtectInfo.
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out string? urlExclusionName))
                {
                    Logger.Trace(() => "OnRequestStart: Not inspecting request listening " + rule.Id + " rule for " + uri + " due to URL exclusion named '" + urlExclusionName + "'");
                }
                else if (activity != null && activity.TryGetSupplementalData(FindingProperties.QueueName, out string? queueName) &&
                    _exclusionManager.IsQueueExclusion(ExclusionMode.Protect, rule.Id, queueName, out string? queueExclusionName))
                {
                    Logger.Trace(() => "OnRequestStart: Not inspecting request listening " + rule.Id + " rule for '" + queueName + "' due to Queue exclusion named '" + queueExclusionName + "'");
                }
                else
                {
                    rule.OnRequestStart(protectInfo);
                }
            }

            // Second pass over the input-tracing rules with the same two exclusion checks. All
            // scanning below uses only this filtered list, not the configured one.
            var enabledRulesNotExcluded = new List<IInputTracingProtectRule>();
            for (int ruleIndex = 0; ruleIndex < _enabledInputTracingRules.Count; ruleIndex++)
            {
                var currentRule = _enabledInputTracingRules[ruleIndex];
                var ruleId = currentRule.Id;
                
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId, uri, out string? urlExclusionName))
                {
                    Logger.Trace(() => "OnRequestStart: Not inspecting input tracing " + ruleId + " rule for " + uri + " due to URL exclusion named '" + urlExclusionName + "'");
                }
                else if (activity != null && activity.TryGetSupplementalData(FindingProperties.QueueName, out string? queueName) &&
                    _exclusionManager.IsQueueExclusion(ExclusionMode.Protect, ruleId, queueName, out string? queueExclusionName))
                {
                    Logger.Trace(() => "OnRequestStart: Not inspecting input tracing " + ruleId + " rule for '" + queueName + "' due to Queue exclusion named '" + queueExclusionName + "'");
                }
                else
                {
                    enabledRulesNotExcluded.Add(currentRule);
                }
            }

            // When every tracing rule is excluded, cookie parsing and the header loop are skipped.
            if (enabledRulesNotExcluded.Count == 0)
            {
                return;
            }

            // These flags make TrackSource count each kind of source once per request, however
            // many rules scan it. Three rules that apply to a 20-character URI give a single
            // TrackSource(20).
            bool uriTracked = false;
            bool queryStringTracked = false;
            bool cookieNameTracked = false;
            bool cookieValueTracked = false;

            // Prep cookies as we need them either way
            var cookies = _httpUtility.ParseCookieHeader(request?.GetHeaderValue("Cookie")) ?? new List<ParsedNameValue>();

            for (int ruleIndex = 0; ruleIndex < enabledRulesNotExcluded.Count; ruleIndex++)
            {
                var rule = enabledRulesNotExcluded[ruleIndex];
                var ruleId = rule.Id;

                // Check uri
                if (uri != null && rule.AppliesToInputType(UserInputType.URI))
                {
                    ScanUri(protectInfo, rule, uri);

                    if (_performanceTimingsEnabled && !uriTracked) {
                        _performanceTracker.TrackSource(uri.Length);

                        uriTracked = true;
                    }
                }

                // Check queryString
                if (qs != null && !string.IsNullOrEmpty(qs) && rule.AppliesToInputType(UserInputType.QUERYSTRING))
                {
                    // The querystring exclusion is looked up by rule and request URI, not by the
                    // query text itself. On a match the whole query string is skipped for that
                    // rule.
                    if (!hasQuerystringExclusions || !_exclusionManager.IsQuerystringExclusion(ExclusionMode.Protect, ruleId, uri, out string? qsExclusionName)) {
                        ScanQueryString(protectInfo, rule, qs);

                        if (_performanceTimingsEnabled && !queryStringTracked) {
                            _performanceTracker.TrackSource(qs.Length);

                            queryStringTracked = true;
                        }
                    } else {
                        Logger.Trace(() => "OnRequestStart: Ignoring querystring for " + ruleId + " on " + uri + " due to Input exclusion named '" + qsExclusionName + "'");
                    }
                }

                // Check cookies
                bool cookieNameAppliesToRule = rule.AppliesToInputType(UserInputType.COOKIE_NAME);
                // Each applicable cookie flag walks every parsed cookie. Cookies whose name (or
                // value) is empty are skipped before any exclusion lookup.
                bool cookieValueAppliesToRule = rule.AppliesToInputType(UserInputType.COOKIE_VALUE);
                if (cookieNameAppliesToRule)
                {
                    foreach (var cookie in cookies)
                    {
                        if (!string.IsNullOrEmpty(cookie.Name))
                        {
                            // Cookie exclusions are keyed by cookie name, both here and in the
                            // value loop below, so excluding a cookie suppresses both its name and
                            // its value scans for that rule.
                            if (!hasCookieExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.Name, out string? cookieExclusionName)) {
                                ScanCookieName(protectInfo, rule, cookie);

                                if (_performanceTimingsEnabled && !cookieNameTracked) {
                                    _performanceTracker.TrackSource(cookie.Name.Length);

                                    cookieNameTracked = true;
                                }
                            } else {
                                Logger.Trace(() => "OnRequestStart: Ignoring cookie names for " + ruleId + " on " + uri + " due to Input exclusion named '" + cookieExclusionName + "'");
                            }
                        }
                    }
                }
                // Only the first scanned cookie value of the request feeds TrackSource, through
                // the cookieValueTracked flag.
                if (cookieValueAppliesToRule)
                {
                    foreach (var cookie in cookies)
                    {
                        if (!string.IsNullOrEmpty(cookie.Value))
                        {
                            if (!hasCookieExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.Name, out string? cookieExclusionName)) {
                                ScanCookieValue(protectInfo, rule, cookie);
                                
                                if (_performanceTimingsEnabled && !cookieValueTracked) {
                                    _performanceTracker.TrackSource(cookie.Value.Length);

                                    cookieValueTracked = true;
                                }
                            } else {
                                Logger.Trace(() => "OnRequestStart: Ignoring cookie values for " + ruleId + " on " + uri + " due to Input exclusion named '" + cookieExclusionName + "'");
                            }
                        }
                    }
                }
            }

            // Check headers
            var headers = request?.Headers ?? Array.Empty<KeyValuePair<string, List<string>>>();
            // Headers loop outside the rules, the reverse of the cookie pass, so each header value
            // is looked up once and shared by every rule.
            foreach (var header in headers)
            {
                string headerName = header.Key;
                // The value is fetched by name through GetHeaderValue rather than taken from the
                // pair's list.
                string? headerValue = request?.GetHeaderValue(headerName);
                // The raw Cookie header is left out because the cookies were already scanned one
                // by one above; the comparison ignores case.
                if (string.Compare("Cookie", headerName, StringComparison.OrdinalIgnoreCase) != 0 &&  // don't send raw cookie header
                    !_safeHeaderChecker.IsSafeHeaderValue(headerName, headerValue)) // don't send very common safe headers that never match a rule
                {
                    // Reset for each header, so TrackSource runs once per scanned header. Two
                    // headers scanned by any rules give two calls, unlike the once-per-request
                    // sources above.
                    bool headerTracked = false;

                    for (int ruleIndex = 0; ruleIndex < enabledRulesNotExcluded.Count; ruleIndex++)
                    {
                        var rule = enabledRulesNotExcluded[ruleIndex];
                        var ruleId = rule.Id;
                        if (rule.AppliesToInputType(UserInputType.HEADER) && headerValue != null && !string.IsNullOrEmpty(headerValue))
                        {
                            if (!hasHeaderExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.HEADER, headerName, out string? headerExclusionName)) {
                                ScanHeader(protectInfo, rule, headerName, headerValue);

                                if (_performanceTimingsEnabled && !headerTracked) {
                                    _performanceTracker.TrackSource(headerValue.Length);

                                    headerTracked = true;
                                }
                            } else {
                                Logger.Trace(() => "OnRequestStart: Ignoring header for " + ruleId + " on " + uri + " due to Input exclusion named '" + headerExclusionName + "'");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per structured body part against all configured input-tracing rules, not the
        /// per-request filtered list, so URL and queue exclusions are checked again here for each
        /// part.
        /// </summary>
        private void OnBodyInputReceived(ProtectInfo protectInfo, StructuredDataInputPart input)
        {
            if (!IsEnabled)
            {
                return;
            }

            var request = protectInfo.RequestData;
            var activity = protectInfo.RequestActivity;
            // Local to one body part, so each part that some rule scans adds one TrackSource call
            // with that part's length.
            bool bodyTracked = false;

            for (int ruleIndex = 0; ruleIndex < _enabledInputTracingRules.Count; ruleIndex++)
            {
                var rule = _enabledInputTracingRules[ruleIndex];
                if (rule.AppliesToInputType(UserInputType.BODY))
                {
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request?.Uri, out string? urlExclusionName))
                    {
                        Logger.Trace(() => "OnBodyInputReceived: Url exclusion: " + input.Value + ", Uri: " + (request?.Uri ?? "<null>") + ", field: " + input.Name + ", exclusion name: " + urlExclusionName);
                        continue;
                    }
                    if (activity != null && activity.TryGetSupplementalData(FindingProperties.QueueName, out string? queueName) &&
                        _exclusionManager.IsQueueExclusion(ExclusionMode.Protect, rule.Id, queueName, out string? queueExclusionName))
                    {
                        Logger.Trace(() => "OnBodyInputReceived: Queue exclusion: " + input.Value + ", Queue: '" + queueName + "', exclusion name: " + queueExclusionName);
                        continue;
                    }
                    // On top of the URL check, the body exclusion for this rule and request URI
                    // can skip the part before ScanBodyInput runs.
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request?.Uri, out string? bodyExclusionName)
                            || _exclusionManager.IsBodyExclusion(ExclusionMode.Protect, rule.Id, request?.Uri, out bodyExclusionName))
                    {
                        Logger.Trace(() => "OnBodyInputReceived: Body exclusion: " + input.Value + ", Uri: " + (request?.Uri ?? "<null>") + ", field: " + input.Name + ", exclusion name: " + bodyExclusionName);
                        continue;
                    }

                    ScanBodyInput(protectInfo, rule, input);

                    if (_performanceTimingsEnabled && !bodyTracked) {
                        _performanceTracker.TrackSource(input.Value.Length);

                        bodyTracked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Common traits are computed from the value on every call, so one input scanned by several
        /// rules is analyzed once per rule. Trace logging is skipped for HANDLED_BY_RULE results.
        /// </summary>
        private InputEvaluation Evaluate(UserInputType type, string? name, string? value, Rules.IInputTracingProtectRule rule)
        {
            var commonTraits = ProtectHelper.GetCommonTraits(value);
            var result = rule.EvaluateInput(type, name, value, commonTraits) ?? Ignored;
            if (result.Result != EvaluationResult.HANDLED_BY_RULE)
            {
                Logger.Trace(() => rule.Id + " - evaluated " + type + " name: " + name + ", value: " + value + ".  Result: " + result?.Result);
            }

            return result!;
        }

        /// <summary>
        /// Records samples after all evaluations for a rule are done, using each saved input's
        /// ConfirmedAttack and Effective flags. If several querystring inputs appear, the last one
        /// is kept.
        /// </summary>
        private void SendIneffectiveConfirmedAttacks(ProtectInfo protectInfo, IInputTracingProtectRule rule, List<UserInputDTM> inputs)
        {
            //Ineffective confirmed attacks are processed later because we need information on effectiveness (meaning we need all of the rule evaluations done first)

            UserInputDTM? querystringInput = null;
            bool hasEffectiveRedos = false;
            for (int i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];

                if (input.Type == UserInputType.QUERYSTRING)
                {
                    querystringInput = input;
                }

                // A confirmed non-querystring input that was not effective becomes a sample right
                // away. Its result comes from DetermineIneffectiveAttackResult, and its timestamp
                // is the input's own time.
                if (input.ConfirmedAttack && !input.Effective && input.Type != UserInputType.QUERYSTRING) //If the input was a querystring, we want to ignore the uri (which would likely be optimized to just the querystring anyway)
                {
                    var result = DetermineIneffectiveAttackResult(rule.Id, input.ConfirmedAttack);

                    var sample = new ProtectRuleSampleDTM()
                    {
                        Input = input,
                        Timestamp = new ProtectRuleSampleTimestamp(input.Time)
                    };

                    _sampleRecorder.RecordSample(protectInfo, rule.Id, sample, result, true);
                }
                else if ((input.Type == UserInputType.PARAMETER_NAME || input.Type == UserInputType.PARAMETER_VALUE) && input.ConfirmedAttack)
                {
                    // We only need to track parameters with redos, since the redos
                    // are what produce cpu exhaustion.
                    hasEffectiveRedos |= input.Effective;
                }
            }

            // Only add the uri input if there are effective parameter redos.
            if (querystringInput != null && hasEffectiveRedos)
            {
                var sample = new ProtectRuleSampleDTM()
                {
                    Input = querystringInput,
                    Timestamp = new ProtectRuleSampleTimestamp(querystringInput.Time)
                };

                _sampleRecorder.RecordSample(protectInfo, rule.Id, sample, RuleAttackResult.Ineffective, true);
            }
        }

        /// <summary>
        /// Gives Suspicious only for a confirmed input under the rule id "unsafe-file-upload", and
        /// Ineffective in every other case.
        /// </summary>
        private RuleAttackResult DetermineIneffectiveAttackResult(string ruleId, bool inputConfirmedAttack)
        {
            if (inputConfirmedAttack)
            {
                if (ruleId == "unsafe-file-upload")
                {
                    return RuleAttackResult.Suspicious;
                }
            }
            return RuleAttackResult.Ineffective;
        }

        private void ScanUri(ProtectInfo protectInfo, IInputTracingProtectRule rule, string uri)
        {
            // The URI is evaluated with no name, so ProcessResult logs it with an empty name and
            // ToDtm leaves the DTM without one.
            var eval = Evaluate(UserInputType.URI, null, uri, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.URI, rule, null, uri, eval);
            }
        }

        private void ScanQueryString(ProtectInfo protectInfo, IInputTracingProtectRule rule, string qs)
        {
            var eval = Evaluate(UserInputType.QUERYSTRING, null, qs, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.QUERYSTRING, rule, null, qs, eval);
            }
        }

        private void ScanHeader(ProtectInfo protectInfo, IInputTracingProtectRule rule, string headerName, string headerValue)
        {
            var eval = Evaluate(UserInputType.HEADER, headerName, headerValue, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.HEADER, rule, headerName, headerValue, eval);
            }
        }

        /// <summary>
        /// The parameter's name is passed as both name and value, so the rule judges and saves the
        /// name text.
        /// </summary>
        private void ScanParameterName(ProtectInfo protectInfo, IInputTracingProtectRule rule, string parameterName, string? parameterValue)
        {
            var eval = Evaluate(UserInputType.PARAMETER_NAME, parameterName, parameterName, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.PARAMETER_NAME, rule, parameterName, parameterName, eval);
            }
        }

        private void ScanMultipartName(ProtectInfo protectInfo, IInputTracingProtectRule rule, string multipartName)
        {
            // Like parameter names, the multipart name serves as both name and value;
            // ProcessResult also logs the name twice for this type.
            var eval = Evaluate(UserInputType.MULTIPART_NAME, multipartName, multipartName, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.MULTIPART_NAME, rule, multipartName, multipartName, eval);
            }
        }

        private void ScanParameterValue(ProtectInfo protectInfo, IInputTracingProtectRule rule, string parameterName, string? parameterValue, UserInputDocumentType documentType, string? documentPath)
        {
            // Matching values are saved with document type NORMAL, which ProcessResult forces for
            // confirmed PARAMETER_VALUE inputs.
            var eval = Evaluate(UserInputType.PARAMETER_VALUE, parameterName, parameterValue, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.PARAMETER_VALUE, rule, parameterName, parameterValue, eval);
            }
        }

        private void ScanBodyInput(ProtectInfo protectInfo, IInputTracingProtectRule rule, StructuredDataInputPart bodyInput)
        {
            var context = protectInfo.ProtectContext;
            // Skips a body part whose value the context already holds for this rule as a
            // PARAMETER_VALUE, whatever the part's own type, so the same text is not evaluated
            // twice in one request.
            if (context is not null && context.HasInput(rule.Id, UserInputType.PARAMETER_VALUE, bodyInput.Value)) {
                return;
            }

            // The part's own type (for example BODY, JSON_VALUE or XML_VALUE) is passed on, and
            // ToDtm uses it to choose the document type.
            var eval = Evaluate(bodyInput.Type, bodyInput.Name, bodyInput.Value, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, bodyInput.Type, rule, bodyInput.Name, bodyInput.Value, eval);
            }
        }

        private void ScanCookieValue(ProtectInfo protectInfo, IInputTracingProtectRule rule, ParsedNameValue cookie)
        {
            string? value = cookie.Value;
            // The cookie name goes along as the input's name, so logs and saved inputs show which
            // cookie the value came from.
            var eval = Evaluate(UserInputType.COOKIE_VALUE, cookie.Name, value, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.COOKIE_VALUE, rule, cookie.Name, value, eval);
            }
        }

        private void ScanCookieName(ProtectInfo protectInfo, IInputTracingProtectRule rule, ParsedNameValue cookie)
        {
            string? value = cookie.Value;
            // The name is what gets evaluated, but the cookie's value is what goes to
            // ProcessResult. Logs and any saved DTM therefore carry the value, with the cookie
            // name as their name.
            var eval = Evaluate(UserInputType.COOKIE_NAME, cookie.Name, cookie.Name, rule);
            if (eval is not null)
            {
                ProcessResult(protectInfo, UserInputType.COOKIE_NAME, rule, cookie.Name, value, eval);
            }
        }

        /// <summary>
        /// Chooses what to log for each input type, then acts on the evaluation. Only confirmed and
        /// worth-watching results write to the ProtectContext. With no context the logs are still
        /// written, but nothing is saved.
        /// </summary>
        private void ProcessResult(ProtectInfo protectInfo, UserInputType type, IInputTracingProtectRule rule, string? name, string? value, InputEvaluation eval)
        {
            string? logName;
            string? logValue;
            switch (type)
            {
                // Query strings and URIs are logged with an empty name and their full text as the
                // value.
                case UserInputType.QUERYSTRING:
                case UserInputType.URI:
                    logName = string.Empty;
                    logValue = value;
                    break;

                case UserInputType.MULTIPART_NAME:
                    logName = name;
                    logValue = name;
                    break;

                default:
                    logName = name;
                    logValue = value;
                    break;
            }

            UserInputDTM userInput;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE: // The rule just doesn't interact with this input
                    // Structured body values with no match are only logged when protect trace
                    // logging is on, which avoids a log call for every body field. Other types
                    // always reach LogNoAttackSignatureMatch.
                    bool isStructuredInput = type == UserInputType.BODY || type == UserInputType.JSON_VALUE || type == UserInputType.XML_VALUE;
                    if (isStructuredInput && !_protectLogs.IsTraceEnabled)
                    {
                        return;
                    }
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, type, logName, logValue, protectInfo);
                    break;

                case EvaluationResult.MATCHED_ATTACK_SIGNATURE: // Confirmed attack signature match

                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, type, logName, logValue, protectInfo);

                    // ConfirmedAttack is set here, and SendIneffectiveConfirmedAttacks later reads
                    // it to decide which inputs become samples.
                    userInput = ToDtm(value, type, name);
                    userInput.ConfirmedAttack = true;
                    if (type == UserInputType.PARAMETER_VALUE)
                    {
                        userInput.DocumentType = UserInputDocumentType.NORMAL;
                    }

                    // The rule's filters from the evaluation are stored together with the input
                    // under the rule id.
                    protectInfo.ProtectContext?.SaveInput(rule.Id, userInput, eval.Filters);
                    break;

                case EvaluationResult.WORTH_WATCHING: // Possible match, start collecting into a finding (or add to existing finding)

                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, type, logName, logValue, protectInfo);

                    // Saved with ConfirmedAttack left unset, so SendIneffectiveConfirmedAttacks
                    // records no sample for it on its own.
                    userInput = ToDtm(value, type, name);

                    var context = protectInfo.ProtectContext;
                    context?.SaveInput(rule.Id, userInput, eval.Filters);
                    break;

                // The rule has already handled this input itself, so nothing is logged or saved
                // here.
                case EvaluationResult.HANDLED_BY_RULE: // Rule produced sample (ex: tainted header)
                    break;
            }
        }

        /// <summary>
        /// Builds the DTM sent for a saved input. The value is trimmed ("  abc " becomes "abc"),
        /// and query strings and URIs carry no name. Document type is set only for JSON_VALUE,
        /// XML_VALUE and BODY; ProcessResult sets it for confirmed PARAMETER_VALUE inputs.
        /// </summary>
        private static UserInputDTM ToDtm(string? value, UserInputType type, string? name)
        {
            var userInput = new UserInputDTM { Value = value?.Trim(), Type = type };
            switch (type)
            {
                case UserInputType.QUERYSTRING:
                case UserInputType.URI:
                    // These values are already known and should not be sent
                    break;

                default:
                    userInput.Name = name;
                    break;
            }

            switch (type)
            {
                case UserInputType.JSON_VALUE:
                    userInput.DocumentType = UserInputDocumentType.JSON;
                    break;

                case UserInputType.XML_VALUE:
                    userInput.DocumentType = UserInputDocumentType.XML;
                    break;

                case UserInputType.BODY:
                    userInput.DocumentType = UserInputDocumentType.NORMAL;
                    break;
            }

            return userInput;
        }
    }
}
