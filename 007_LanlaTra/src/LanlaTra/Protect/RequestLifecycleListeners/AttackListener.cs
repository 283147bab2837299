/*
 * Runs the protect rules against each HTTP request and turns what they find into saved inputs,
 * samples and probe work. Configure picks the enabled input-tracing and request-listening rules.
 * OnRequestStart and OnBodyInputReceived pass URI, querystring, cookie, header and body inputs
 * through Evaluate, which consults the analysis cache before asking the rule. Every Scan method
 * follows one pattern: evaluate, log by result, and for signature matches or worth-watching
 * results save a UserInputDTM into the request's ProtectContext under the rule id. OnRequestEnd
 * reads those inputs back per rule, records ineffective or suspicious samples, queues confirmed
 * attacks for probe analysis, lets request-listening rules finish, and then clears the context.
 * Configure must run first, because until it enables a rule every listener returns at once.
 */
using System.Linq;
using System;
using System.Collections.Generic;

using Antlr4.Runtime.Misc;

using NLog;

using DalteNo.Logs.NLogManager;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using DalteNo.Configurations;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Probes;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.StructuredDataParsing;
using LanlaTra.Protect.StructuredDataParsing.Json;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    // this class contains all methods that the RequestLifecycleController calls for the Detect engine
    // on each request lifecycle event (RequestStart, RequestEnd, etc)
    // each rule applies some logic and records an attack sample about that rule if needed
    public class AttackListener : IAttackListener
	{
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("AttackListener");
        /// <summary>
        /// Shared DONT_CARE evaluation that Evaluate substitutes when a rule's EvaluateInput
        /// returns null, so callers always get an object with a Result to switch on.
        /// </summary>
        private static readonly InputEvaluation _ignored = new InputEvaluation(EvaluationResult.DONT_CARE);

        /// <summary>
        /// Both rule lists are null until Configure runs. That is harmless only because _enabled
        /// keeps its default of false until then and every listener checks it first.
        /// </summary>
        private List<IInputTracingProtectRule> _enabledInputTracingRules;
        private List<IRequestListeningProtectRule> _enabledRequestListeningRules;
        /// <summary>
        /// Gate checked at the top of each public listener. Configure sets it true only when at
        /// least one rule of either kind is enabled.
        /// </summary>
        private bool _enabled;
        private readonly IRequestContext _requestContext;
        private readonly ProtectRuleCollection _ruleCollection;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IExclusionManager _exclusionManager;
        /// <summary>
        /// Either the injected cache or a DisabledAnalysisCache, chosen once in the constructor and
        /// then used by every Evaluate call.
        /// </summary>
        private readonly IAnalysisCache _analysisCache;
        private readonly IHttpUtility _httpUtility;
        private readonly SafeHeaderChecker _safeHeaderChecker;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProbeAnalysisQueue _probeAnalysisQueue;

        /// <summary>
        /// Stores the collaborators. The only decision made here is whether evaluation results are
        /// cached, based on protect.analysis_cache.enable.
        /// </summary>
        public AttackListener(
            IConfiguration config,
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
            _ruleCollection = ruleCollection;
            _requestContext = requestContext;
            _protectLogs = protectLogs;
            _exclusionManager = exclusionManager;
            _sampleRecorder = sampleRecorder;
            _analysisCache = analysisCache;
            _stackTraceProvider = stackTraceProvider;
            _probeAnalysisQueue = probeAnalysisQueue;
            _httpUtility = httpUtility;

            // When the flag is false, the injected cache is replaced. Evaluate can then call
            // GetCachedResultFor and SaveResult unconditionally without checking the setting
            // itself.
            if (!config.GetBoolValue("protect.analysis_cache.enable"))
            {
                Logger.Info(() => "Protect analysis cache is disabled.");
                _analysisCache = new DisabledAnalysisCache();
            }

            _safeHeaderChecker = new SafeHeaderChecker();
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
        }

        public void Configure(ProtectSettings protectSettings, [NotNull] AppProtectSettings appSettings)
        {
            // Missing app settings and a missing rule list are treated the same way. Both lists
            // become empty rather than null, so later loops never see null, and the listener turns
            // off.
            if (appSettings?.ProtectionRules is null)
            {
                Logger.Warn("Configure: Did not have protect settings.  Rules will be disabled");
                _enabledInputTracingRules = new List<IInputTracingProtectRule>();
                _enabledRequestListeningRules = new ArrayList<IRequestListeningProtectRule>();
                _enabled = false;
                return;
            }

            // a rule is enabled only if we have its settings and its mode isn't off
            _enabledInputTracingRules = _ruleCollection.InputTracingRules.Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != RuleMode.Off)).ToList();
            // Example: with collection rules A and B, and settings listing A as Off and B in
            // another mode, only B is kept. A rule whose id is absent from the settings is dropped
            // too, because Any finds no entry for it.
            _enabledRequestListeningRules = _ruleCollection.RequestListeningRules.Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != RuleMode.Off)).ToList();

            // An empty result in both lists leaves _enabled false, so every listener returns
            // immediately for the rest of this configuration.
            _enabled = (_enabledInputTracingRules.Count > 0 || _enabledRequestListeningRules.Count > 0);
        }

        /// <summary>
        /// Scans the request-level inputs in a fixed order: request-listening rules first, then
        /// URI, querystring and cookies per rule, then headers per header. Nothing is returned;
        /// findings reach OnRequestEnd only through request.ProtectContext.
        /// </summary>
        public void OnRequestStart([NotNull] RequestData request)
        {
            if (!_enabled)
            {
                return;
            }

            // the original uri given to us on request start
            string uri = request.Uri;
            // The querystring is taken as one string; an empty or null value skips querystring
            // scanning for every rule.
            string qs = request.QueryString;

            Logger.Trace(() => $"AttackListener.OnRequestStart: Uri: {uri}, qs: {qs}");

            // Looked up once per request. When no exclusions of a kind exist for Protect, the
            // per-input exclusion lookups below are skipped by short-circuit.
            bool hasQuerystringExclusions = _exclusionManager.HasQuerystringExclusions(ExclusionMode.Protect);
            bool hasCookieExclusions = _exclusionManager.HasCookieExclusions(ExclusionMode.Protect);
            bool hasHeaderExclusions = _exclusionManager.HasHeaderExclusions(ExclusionMode.Protect);

            //////////////////////////////////////////////////////////////////////
            // RULES READING INFORMATION AT THE REQUEST LEVEL
            //////////////////////////////////////////////////////////////////////
            for (int i = 0; i < _enabledRequestListeningRules.Count; i++)
            {
                // Request-listening rules see the request before any input evaluation happens. A
                // URL exclusion skips only that one rule.
                var rule = _enabledRequestListeningRules[i];
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri))
                {
                    Logger.Trace(() => $"OnRequestStart: Not inspecting request listening {rule.Id} rule for {uri} due to URL exclusion");
                }
                else
                {
                    rule.OnRequestStart(request);
                }
            }

            //////////////////////////////////////////////////////////////////////
            // RULES EVALUATING AGAINST INPUTS
            //////////////////////////////////////////////////////////////////////

            // iterate over the input tracing rules to see which ones we need to apply
            List<IInputTracingProtectRule> rulesApplicableToRequest = new List<IInputTracingProtectRule>();
            // Builds the subset of input-tracing rules not disabled for this URL. All URI,
            // querystring, cookie and header scanning below uses only this subset.
            for (int i = 0; i < _enabledInputTracingRules.Count; i++)
            {
                var ruleId = _enabledInputTracingRules[i].Id;
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId,  uri))
                {
                    Logger.Trace(() => $"OnRequestStart: Not inspecting input tracing {ruleId} rule for {uri} due to URL exclusion");
                }
                else
                {
                    rulesApplicableToRequest.Add(_enabledInputTracingRules[i]);
                }
            }
            // Returning here also skips cookie parsing and header scanning, so fully URL-excluded
            // requests do no input work.
            if (rulesApplicableToRequest.Count == 0)
            {
                // bail out if no rules are being applied
                return;
            }

            // The Cookie header is parsed once and the resulting list is shared by every rule in
            // the loop below.
            List<NameValuePair> cookiesParsed = _httpUtility.ParseCookieHeader(request.GetHeaderValue("Cookie"));
            if (cookiesParsed == null)
            {
                // this creates a little bit of extra garbage, but will enable us to shunt everything through the same logic
                // rather than crafting one-offs
                cookiesParsed = new List<NameValuePair>();
            }

            // see which rules can be applied to request methods, urls, querystrings, request bodies
            // (not parameter or header rules)
            //
            // iterate over the rulesApplicableToRequest that we have to see which ones apply to the input and fire if needed
            // then we iterate over the parsed cookies dictionary to see which ones apply to the cookies and fire if needed
            for (int j = 0; j < rulesApplicableToRequest.Count; j++)
            {
                // Per rule, URI runs before querystring, which runs before cookies. For one rule,
                // inputs are therefore saved into the ProtectContext in that order.
                var rule = rulesApplicableToRequest[j];
                string ruleId = rule.Id;

                //////////////////////////////////////////////////////////////////////
                // URI
                //////////////////////////////////////////////////////////////////////
                if (rule.AppliesToInputType(UserInputType.URI))
                {
                    // The URI has no input-level exclusion check; only the URL exclusion applied
                    // when building rulesApplicableToRequest affects it.
                    ScanUri(request, rule, uri);
                }

                //////////////////////////////////////////////////////////////////////
                // QUERYSTRING
                //////////////////////////////////////////////////////////////////////
                if (!string.IsNullOrEmpty(qs) &&
                    rule.AppliesToInputType(UserInputType.QUERYSTRING))
                {
                    // The querystring is skipped for this rule only when a querystring exclusion
                    // matches both this rule id and this URI.
                    if (!hasQuerystringExclusions ||
                        !_exclusionManager.IsQuerystringExclusion(ExclusionMode.Protect, ruleId, uri))
                    {
                        ScanQueryString(request, rule, qs);
                    }
                    else
                    {
                        Logger.Trace(() => $"OnRequestStart: Ignoring querystring for {ruleId} on {uri} due to Input exclusion");
                    }
                }

                //////////////////////////////////////////////////////////////////////
                // COOKIE
                //////////////////////////////////////////////////////////////////////
                bool cookieName = rule.AppliesToInputType(UserInputType.COOKIE_NAME);
                // A rule may care about cookie names, cookie values or both. Each flag is read
                // once per rule and then drives its own pass over the cookies.
                bool cookieValue = rule.AppliesToInputType(UserInputType.COOKIE_VALUE);
                // make sure the rule cares about names or values
                if (cookieName || cookieValue)
                {
                    // All cookie names are scanned in this first pass and all values in a second
                    // pass, so for one rule every name input is saved before any value input.
                    foreach (var cookie in cookiesParsed)
                    {
                        // make sure the name and value of the cookie are independantly valid
                        if (string.IsNullOrEmpty(cookie.name))
                        {
                            // A cookie with an empty name is skipped only for name scanning; its
                            // value can still be scanned in the value pass.
                            continue;
                        }

                        // make sure the input and rule do not have an exclusion
                        if (cookieName)
                        {
                            // The exclusion is matched by rule id, URI and cookie name.
                            if (!hasCookieExclusions ||
                                !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri,
                                    ExclusionInputType.COOKIE, cookie.name))
                            {
                                ScanCookieName(request, rule, cookie);
                            }
                            else
                            {
                                Logger.Trace(() => $"OnRequestStart: Ignoring cookie names for {ruleId} on {uri} due to Input exclusion");
                            }
                        }
                    }

                    if (cookieValue)
                    {
                        foreach (var cookie in cookiesParsed)
                        {
                            // make sure the name and value of the cookie are independantly valid
                            if (string.IsNullOrEmpty(cookie.value))
                            {
                                // A cookie with an empty value is skipped here even if its name
                                // was scanned above.
                                continue;
                            }

                            // make sure the input and rule do not have an exclusion
                            if (cookieValue)
                            {
                                // Value exclusions are also looked up by cookie name, so one
                                // cookie exclusion for a rule covers both that cookie's name and
                                // its value.
                                if (!hasCookieExclusions ||
                                    !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri,
                                        ExclusionInputType.COOKIE, cookie.name))
                                {
                                    // give them an opportunity to block a bad cookie value
                                    ScanCookieValue(request, rule, cookie);
                                }
                                else
                                {
                                    Logger.Trace(() => $"OnRequestStart: Ignoring cookie values for {ruleId} on {uri} due to Input exclusion");
                                }
                            }
                        }
                    }
                }
            }

            // Headers are scanned with the header loop outside and the rule loop inside. Each
            // header passes the skip checks once and is then offered to every applicable rule.
            var headers = request.Headers;
            foreach (var headerPair in headers)
            {
                string name = headerPair.Key;
                string headerValue = request.GetHeaderValue(name); // this is better because it handles comma splitting

                // The comparison ignores case, so "cookie" or "COOKIE" is also skipped here.
                if (string.Compare("Cookie", name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    continue; // we skip this, it was handled already
                }

                // A header judged safe by name and value is skipped for every rule before any
                // cache lookup or evaluation.
                if (_safeHeaderChecker.IsSafeHeaderValue(name, headerValue))
                {
                    continue;
                }

                for (int j = 0; j < rulesApplicableToRequest.Count; j++)
                {
                    var rule = rulesApplicableToRequest[j];
                    var ruleId = rule.Id;

                    if (!rule.AppliesToInputType(UserInputType.HEADER))
                    {
                        continue;
                    }

                    // An empty combined value is not evaluated; this check sits inside the rule
                    // loop but has the same outcome for every rule.
                    if (string.IsNullOrEmpty(headerValue))
                    {
                        continue;
                    }

                    // Header exclusions are keyed by header name, so excluding one header for a
                    // rule leaves the other headers for that rule scanned.
                    if (!hasHeaderExclusions ||
                        !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri,
                            ExclusionInputType.HEADER, name))
                    {
                        ScanHeader(request, rule, name, headerValue);
                    }
                    else
                    {
                        Logger.Trace(() => $"OnRequestStart: Ignoring header for {ruleId} on {uri} due to Input exclusion");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the rule's verdict for one input, checking the analysis cache first. The cache
        /// key is only the value and rule id, not the type or name. For example, the value "abc"
        /// evaluated as a header and later as a cookie value for the same rule reuses the first
        /// result without calling EvaluateInput again.
        /// </summary>
        private InputEvaluation Evaluate(UserInputType type, string name, string value, IInputTracingProtectRule rule)
        {
            var cached = _analysisCache.GetCachedResultFor(value, rule.Id);
            if (cached != null)
            {
                Logger.Trace(() => $"{rule.Id} - cached result for {type} name: {name}, value: {value}.  Result: {cached?.Result}");
                return cached;
            }

            // Traits are computed from the untrimmed value. The Scan methods trim only the copy
            // they store in the UserInputDTM.
            InputTraits traits = ProtectHelper.GetCommonTraits(value);
            var eval = rule.EvaluateInput(type, name, value, traits);
            if (eval == null)
            {
                // Replacing null here means a null verdict is also what gets cached, as DONT_CARE.
                eval = _ignored;
            }
            // HANDLED_BY_RULE results are not trace-logged here.
            if (eval.Result != EvaluationResult.HANDLED_BY_RULE)
            {
                Logger.Trace(() => $"{rule.Id} - evaluated {type} name: {name}, value: {value}.  Result: {eval?.Result ?? null}");
            }
            // Results for inputs flagged by IsKnownDynamicInput are not stored. A lookup for such
            // a value can still hit an entry saved for the same value under another input type.
            if (!IsKnownDynamicInput(type, name))
            {
                _analysisCache.SaveResult(value, rule.Id, eval);
            }
            return eval;
        }
        /// <summary>
        /// Only a COOKIE_VALUE whose cookie name AspNetUtil recognises as an ASP.NET framework
        /// field counts as dynamic. Every other input type returns false.
        /// </summary>
        private static bool IsKnownDynamicInput(UserInputType type, string name)
        {
            switch(type)
            {
                case UserInputType.COOKIE_VALUE:
                    if (AspNetUtil.IsAspNetFrameworkField(name))
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }
        /// <summary>
        /// Called when request processing is complete
        /// </summary>
        /// <param name="request">The RequestDataModel encapsulating the request's HTTP traits</param>
        /// <param name="response">The ResponseDefinition describing the response we are providing</param>
        public void OnRequestEnd(RequestData request, ResponseDefinition response)
        {

            if (!_enabled)
            {
                return;
            }

            // The work sits inside try so that the finally block clears the ProtectContext on
            // every path, including a rethrown AttackBlockedException.
            try
            {
                // Saved inputs are read from the injected request context rather than from the
                // request parameter. A missing context returns early, and the finally block still
                // runs.
                ProtectContext protectContext = _requestContext?.RequestData?.ProtectContext;
                if (protectContext == null)
                {
                    // this means we did something weird, or there was no data for this request because we aren't protecting it
                    return;
                }

                // Every enabled input-tracing rule is visited here; URL exclusions are not
                // re-checked for these rules at request end.
                for (int i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    List<UserInputDTM> inputs = protectContext.GetInputs(rule.Id);

                    // Ineffective and suspicious samples for this rule are recorded before any
                    // probe work is queued for it.
                    SendIneffectiveConfirmedAttacks(request, rule, inputs);

                    // Only rules that also implement IProbeAnalysisProtectRule queue probe
                    // analysis; other rules stop after recording samples.
                    if (rule is IProbeAnalysisProtectRule ardProbeRule)
                    {
                        // The stack trace is generated lazily, at most once per probe rule and
                        // only when that rule has a confirmed input. All items queued for that
                        // rule share the same stack.
                        IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = null;
                        // One request snapshot is built per probe rule, even when none of its
                        // inputs turns out to be confirmed. Headers and parameters are copied into
                        // new dictionaries by ToDictionary.
                        HttpRequestDTM httpRequest = new HttpRequestDTM()
                        {
                            Uri = request.Uri,
                            NormalizedUri = UrlUtil.NormalizeURI(request.Uri),
                            Protocol = request.Protocol,
                            Port = request.Port,
                            Method = request.Method,
                            Version = request.Version,
                            Querystring = request.QueryString,
                            Headers = request.Headers.ToDictionary(h => h.Key, h => h.Value),
                            Parameters = request.Parameters.ToDictionary(p => p.Key, p => p.Value),
                            Body = request.Body
                        };

                        foreach (UserInputDTM input in inputs)
                        {
                            // Only confirmed inputs are queued. Worth-watching inputs saved by the
                            // Scan methods are not sent to probe analysis.
                            if (!input.ConfirmedAttack)
                            {
                                continue;
                            }

                            if (stack is null)
                            {
                                stack = _stackTraceProvider.GenerateProtectStackTrace();
                            }

                            _probeAnalysisQueue.Enqueue
                                (new ProbeAnalysisInformation
                                {
                                    Input = input,
                                    Rule = ardProbeRule,
                                    Request = httpRequest,
                                    ContentType = request.ContentType,
                                    Stack = stack
                                }
                                );
                        }
                    }
                }

				// Request-listening rules end after all input-tracing work. The URL exclusion is
				// checked again here, using request.Uri.
				foreach (var rule in _enabledRequestListeningRules)
				{
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri))
                    {
                        Logger.Trace(() => $"OnRequestEnd: Url exclusion - {request.Uri}");
                    }
                    else
                    {
                        rule.OnRequestEnd(request, response);
                    }
                }
            }
            catch (AttackBlockedException)
            {
                // AttackBlockedException propagates to the caller. Any other exception is logged
                // and not rethrown.
                throw;
            }
            catch (Exception e)
			{
                Logger.Error(e, "OnRequestEnd: Unexpected error on request end.");
			}
            finally
            {
                // Null-conditional access lets clearing run even when the context is missing or
                // the try block failed partway.
                _requestContext?.RequestData?.ProtectContext?.Clear();
            }
        }

        /// <summary>
        /// Turns one rule's saved inputs into samples, all recorded with the final argument true.
        /// Confirmed inputs that are not marked Effective each get a sample, except querystring
        /// inputs. The querystring is handled once after the loop, and its sample is suppressed
        /// when any parameter name or value was both confirmed and effective.
        /// </summary>
        private void SendIneffectiveConfirmedAttacks(RequestData data, IInputTracingProtectRule rule, List<UserInputDTM> inputs)
        {
            // Holds the last QUERYSTRING input seen; only that one can become the querystring
            // sample after the loop.
            UserInputDTM queryStringInput = null;
            bool skipDummySample = false;

            for (int k = 0; k < inputs.Count; k++)
            {
                UserInputDTM input = inputs[k];
                if (input.Type == UserInputType.QUERYSTRING)
                {
                    queryStringInput = input;
                }

                // This check runs before the skip below, so an effective confirmed parameter still
                // suppresses the querystring sample even though that parameter itself gets no
                // sample here.
                if ((input.Type == UserInputType.PARAMETER_NAME || input.Type == UserInputType.PARAMETER_VALUE) &&
                    input.ConfirmedAttack && input.Effective)
                {
                    skipDummySample = true;
                }

                // Example: a confirmed header with Effective false yields one sample, while a
                // worth-watching header or an effective confirmed cookie yields none.
                if (!input.ConfirmedAttack || input.Effective || input.Type == UserInputType.QUERYSTRING)
                {
                    continue;
                }

                // Always called with true here, because unconfirmed inputs were skipped above.
                var ineffectiveAttackResult = DetermineIneffectiveAttackResult(rule.Id, input.ConfirmedAttack);

                var sample = new ProtectRuleSampleDTM()
                {
                    Input = input,
                    Timestamp = new ProtectRuleSampleTimestamp(input.Time),
                };

                // record the sample
                _sampleRecorder.RecordSample(data, rule.Id, sample, ineffectiveAttackResult, true);
            }

            // The querystring sample is recorded whether or not the querystring input itself was
            // confirmed, and always as Ineffective. For example, inputs [QUERYSTRING worth
            // watching, HEADER confirmed not effective] give a header sample and a querystring
            // sample. Adding a confirmed, effective PARAMETER_VALUE removes the querystring
            // sample.
            if (queryStringInput != null && !skipDummySample)
            {
                var sample = new ProtectRuleSampleDTM
                {
                    Input = queryStringInput,
                    Timestamp = new ProtectRuleSampleTimestamp(queryStringInput.Time),
                };

                _sampleRecorder.RecordSample(data, rule.Id, sample, RuleAttackResult.Ineffective, true);
            }
        }
        
        // We call RuleAttackResult Ineffective, but we differentiate if there was a confirmed attack in one of the other
        // user input traits of the request or not
        private RuleAttackResult DetermineIneffectiveAttackResult(string ruleId, bool inputConfirmedAttack)
        {
            // The id is matched exactly and with case sensitivity. For "unsafe-file-upload" with a
            // confirmed input the result is Suspicious; every other rule id yields Ineffective.
            if (ruleId == "unsafe-file-upload" && inputConfirmedAttack)
            {
                return RuleAttackResult.Suspicious;
            }
            return RuleAttackResult.Ineffective;
        }

        /// <summary>
        /// Called for each structured body part. Unlike OnRequestStart, it checks URL exclusions
        /// for every part and every rule, and it scans all enabled rules that apply to BODY rather
        /// than a precomputed per-request subset.
        /// </summary>
        public void OnBodyInputReceived([NotNull] RequestData request, StructuredDataInputPart input)
        {
            if (!_enabled)
            {
                return;
            }

            for (var rule = 0; rule < _enabledInputTracingRules.Count; rule++)
            {
                var currentRule = _enabledInputTracingRules[rule];
                // Rules that do not apply to BODY skip both exclusion lookups.
                if (!currentRule.AppliesToInputType(UserInputType.BODY))
                {
                    continue;
                }

                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, currentRule.Id, request.Uri))
                {
                    Logger.Trace(() => $"OnBodyInputReceived: Url exclusion: {input.Value}, Uri: {request.Uri}, field: {input.Name}");
                    continue;
                }

                // A body exclusion matching this rule and URI skips every body part for that rule,
                // whatever the field name.
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, currentRule.Id, request.Uri) || 
                    _exclusionManager.IsBodyExclusion(ExclusionMode.Protect, currentRule.Id, request.Uri))
                {
                    Logger.Trace(() => $"OnBodyInputReceived: Body exclusion: {input.Value}, Uri: {request.Uri}, field: {input.Name}");
                    continue;
                }

                // The part's own Type, not BODY, is what ScanBodyInput passes to Evaluate.
                ScanBodyInput(request, currentRule, input);
            }
        }

        //// INTERNAL EVALUATION LOGIC THAT CAN FIRE ATTACK SAMPLES ////
        private void ScanCookieName(RequestData request, IInputTracingProtectRule rule, NameValuePair cookie)
        {
            string cookieName = cookie.name;
            string cookieValue = cookie.value;

            var eval = Evaluate(UserInputType.COOKIE_NAME, cookieName, cookieName, rule);
            if (eval == null)
            {
                return;
            }

            // DONT_CARE and HANDLED_BY_RULE save nothing, and neither does any unlisted result.
            // Only signature matches and worth-watching results fall through to save an input.
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    // logging this returns a lot of spam
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id,
                        UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id,
                        UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id,
                        UserInputType.COOKIE_NAME, cookieName, cookieValue);
                    break;
                default:
                    return;
            }

            // The saved DTM records the trimmed cookie value, not the name that was evaluated.
            UserInputDTM input = new UserInputDTM()
            {
                Name = cookieName,
                Value = cookieValue?.Trim(),
                Type = UserInputType.COOKIE_NAME
            };

            // send the input off to the context for an attack record to attach later
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);

            // ConfirmedAttack is set on the DTM after SaveInput is called. Worth-watching inputs
            // stay unconfirmed, which keeps them out of the per-input ineffective samples at
            // request end.
            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }

        /// <summary>
        /// Follows the ScanCookieName flow for the whole URI. The input has no name, and the log
        /// calls pass an empty name.
        /// </summary>
        private void ScanUri(RequestData request, IInputTracingProtectRule rule, string uri)
        {
            var eval = Evaluate(UserInputType.URI, null, uri, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    // logging this returns a lot of spam
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uri);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uri);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uri);
                    break;
                default:
                    return;
            }

            // Value is trimmed with no null check, so this relies on the caller passing a non-null
            // URI.
            UserInputDTM input = new UserInputDTM
            {
                Value = uri.Trim(),
                Type = UserInputType.URI
            };

            // send the input off to the context for an attack record to attach later
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }

        /// <summary>
        /// The whole querystring is evaluated as one value. The single QUERYSTRING input saved here
        /// is the one SendIneffectiveConfirmedAttacks may later report on its own.
        /// </summary>
        private void ScanQueryString(RequestData request, IInputTracingProtectRule rule, string qs)
        {
            var eval = Evaluate(UserInputType.QUERYSTRING, null, qs, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    // logging this returns a lot of spam
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, qs);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, qs);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, qs);
                    break;
                default:
                    return;
            }

            // Only the trimmed string is stored; the DTM carries no name for a querystring.
            UserInputDTM input = new UserInputDTM
            {
                Value = qs.Trim(),
                Type = UserInputType.QUERYSTRING
            };

            // send the input off to the context for an attack record to attach later
            // querystring does not come along with parameters
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }

        /// <summary>
        /// The header value comes from GetHeaderValue, which OnRequestStart uses so that
        /// comma-split header values arrive combined as one string.
        /// </summary>
        private void ScanHeader(RequestData request, IInputTracingProtectRule rule, string headerName, string headerValue)
        {
            var eval = Evaluate(UserInputType.HEADER, headerName, headerValue, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    // logging this returns a lot of spam
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id,
                        UserInputType.HEADER, headerName, headerValue);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id,
                        UserInputType.HEADER, headerName, headerValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id,
                        UserInputType.HEADER, headerName, headerValue);
                    break;
                default:
                    return;
            }

            // Name holds the header name, so exclusions and samples can tell headers apart even
            // when two headers share the same value.
            UserInputDTM input = new UserInputDTM()
            {
                Name = headerName,
                Value = headerValue?.Trim(),
                Type = UserInputType.HEADER
            };

            // send the input off to the context for an attack record to attach later
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }

        /// <summary>
        /// Evaluates only the parameter name, passing the name as the value, but logs and saves the
        /// parameter value alongside it. If such an input is confirmed and effective, it suppresses
        /// the querystring sample at request end.
        /// </summary>
        private void ScanParameterName(RequestData request, IInputTracingProtectRule rule, string parameterName, string parameterValue)
        {
            var eval = Evaluate(UserInputType.PARAMETER_NAME, parameterName, parameterName, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id,
                        UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id,
                        UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id,
                        UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    break;
                default:
                    return;
            }

            UserInputDTM input = new UserInputDTM()
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_NAME
            };

            // send the input off to the context for an attack record to attach later
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }

        /// <summary>
        /// Evaluates a multipart name; the same string is used as the input name, the value and in
        /// every log call.
        /// </summary>
        private void ScanMultipartName(RequestData request, IInputTracingProtectRule rule, string multipartName)
        {
            var eval = Evaluate(UserInputType.MULTIPART_NAME, multipartName, multipartName, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id,
                        UserInputType.MULTIPART_NAME, multipartName, multipartName);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id,
                        UserInputType.MULTIPART_NAME, multipartName, multipartName);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id,
                        UserInputType.MULTIPART_NAME, multipartName, multipartName);
                    break;
                default:
                    return;
            }

            UserInputDTM input = new UserInputDTM()
            {
                // file name and parameter name are both equal to the multipart name
                Name = multipartName,
                Value = multipartName,
                Type = UserInputType.MULTIPART_NAME
            };
            
            // send the input off to the context for an attack record to attach later
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
            
            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }
        
        /// <summary>
        /// Like ScanParameterName but evaluates the value. It also stores the document type and
        /// path, so a sample can show where in a structured document the value was found.
        /// </summary>
        private void ScanParameterValue(RequestData request, IInputTracingProtectRule rule, string parameterName,
            string parameterValue, UserInputDocumentType documentType, string documentPath)
        {
            var eval = Evaluate(UserInputType.PARAMETER_VALUE, parameterName, parameterValue, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id,
                        UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id,
                        UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id,
                        UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    break;
                default:
                    return;
            }

            // DocumentType and DocumentPath are stored exactly as passed, unlike ScanBodyInput,
            // which derives the document type from the input type.
            UserInputDTM input = new UserInputDTM()
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_VALUE,
                DocumentType = documentType,
                DocumentPath = documentPath
            };

            // send the input off to the context for an attack record to attach later
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
            
            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }

        /// <summary>
        /// Differs from the other scans in three ways. The DTM is built only in the branches that
        /// use it, the DONT_CARE log is skipped unless trace logging is on, and for a signature
        /// match ConfirmedAttack is set right after saving. A result outside the four listed values
        /// saves nothing, because the switch has no default.
        /// </summary>
        private void ScanBodyInput(RequestData requestData, IInputTracingProtectRule rule, StructuredDataInputPart bodyInput)
        {
            var eval = Evaluate(bodyInput.Type, bodyInput.Name, bodyInput.Value, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    // Building the DTM only under trace avoids allocating and trimming a copy for
                    // every harmless body part.
                    if (_protectLogs.IsTraceEnabled)
                    {
                        UserInputDTM nobody = BodyInputPartToUserInputDTM(bodyInput);
                        _protectLogs.LogNoAttackSignatureMatch(rule.Id, nobody.Type, nobody.Name, nobody.Value);
                    }

                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                {
                    UserInputDTM yesbody = BodyInputPartToUserInputDTM(bodyInput);
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, yesbody.Type, yesbody.Name, yesbody.Value);
                    requestData.ProtectContext.SaveInput(rule.Id, yesbody, eval.Filters);
                    yesbody.ConfirmedAttack = true;
                    break;
                }
                case EvaluationResult.WORTH_WATCHING:
                {
                    UserInputDTM bodybody = BodyInputPartToUserInputDTM(bodyInput);
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, bodybody.Type, bodybody.Name, bodybody.Value);
                    requestData.ProtectContext.SaveInput(rule.Id, bodybody, eval.Filters);
                    break;
                }
            }
        }

        /// <summary>
        /// Maps a body part to a DTM and derives DocumentType from the input type: MULTIPART_NAME
        /// becomes MULTIPART, JSON_VALUE becomes JSON, and any other type becomes NORMAL. For
        /// example, a JSON_VALUE part " 1 " becomes Value "1" with DocumentType JSON.
        /// </summary>
        private static UserInputDTM BodyInputPartToUserInputDTM(StructuredDataInputPart input)
        {
            var dto = new UserInputDTM()
            {
                Name = input.Name,
                Value = input.Value?.Trim(),
                Type = input.Type
            };

            switch (dto.Type)
            {
                case UserInputType.MULTIPART_NAME:
                {
                    dto.DocumentType = UserInputDocumentType.MULTIPART;
                    break;
                }
                case UserInputType.JSON_VALUE:
                {
                    dto.DocumentType = UserInputDocumentType.JSON;
                    break;
                }
                default:
                {
                    dto.DocumentType = UserInputDocumentType.NORMAL;
                    break;
                }
            }

            return dto;

        }

        /// <summary>
        /// The value is evaluated under COOKIE_VALUE, so Evaluate does not cache results for
        /// cookies whose names AspNetUtil recognises as ASP.NET framework fields.
        /// </summary>
        private void ScanCookieValue(RequestData request, IInputTracingProtectRule rule, NameValuePair cookie)
        {
            string cookieName = cookie.name;
            string cookieValue = cookie.value;

            var eval = Evaluate(UserInputType.COOKIE_VALUE, cookieName, cookieValue, rule);
            if (eval == null)
            {
                return;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    return;
                case EvaluationResult.HANDLED_BY_RULE:
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, cookieName, cookieValue);
                    break;
                default:
                    return;
            }

            // The DTM keeps the cookie name as Name, so value samples can be traced back to the
            // cookie that carried them.
            UserInputDTM input = new UserInputDTM()
            {
                Name = cookieName,
                Value = cookieValue?.Trim(),
                Type = UserInputType.COOKIE_VALUE
            };

            // send the input off to the context for an attack record to attach later
            request.ProtectContext.SaveInput(rule.Id, input, eval.Filters);

            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                input.ConfirmedAttack = true;
            }
        }
    }
}
