/*
 * Screens each part of an incoming request (URI, query string, cookies, headers, parameters,
 * multipart file names and body fields) against the protect rules that application settings leave
 * switched on, and records what it finds. Configure must run first: it builds the two rule lists
 * and the inspection flag that every request hook checks before doing anything. Each hook applies
 * URL and input exclusions and then sends surviving inputs through EvaluateInput, which uses the
 * analysis cache and throws AttackBlockedException for matched signatures under block-at-perimeter
 * rules. Inputs judged worth keeping are stored per rule id in the request's ProtectContext.
 * OnRequestEnd turns those stored inputs into samples, runs the request-listening rules' end
 * hooks, and then clears that context.
 */
using Antlr4.Runtime.Misc;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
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

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class AttackListener : IListenRequestLifecycle
    {
        /// <summary>
        /// Stays false until Configure enables at least one rule. Every public hook returns at once
        /// while it is false, so those hooks never read the rule lists before Configure has built
        /// them.
        /// </summary>
        private bool _shouldInspect;
        /// <summary>
        /// Inputs shorter than this are treated as DONT_CARE without consulting the cache or the
        /// rule. For example, "abc" (3 characters) is skipped, while "abcd" is evaluated.
        /// </summary>
        private const int MINIMUM_CACHED_RESULT_ANALYSIS_SIZE = 4;

        private readonly IRequestContext _requestContext;
        private readonly ProtectRuleCollection _ruleCollection;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IExclusionManager _exclusionManager;
        /// <summary>
        /// May be replaced by a DisabledAnalysisCache in the constructor, so the class always calls
        /// a cache object and never has to test whether caching is enabled.
        /// </summary>
        private readonly IAnalysisCache _analysisCache;
        private readonly IHttpUtility _httpUtility;
        private readonly SafeHeaderChecker _safeHeaderChecker;
        /// <summary>
        /// Used only when recording a block-at-entry sample, to attach the stack at the point of
        /// the block.
        /// </summary>
        private readonly IStackTraceProvider _stackTraceProvider;

        /// <summary>
        /// Both rule lists are assigned only in Configure. Until then they are null, and they are
        /// only safe to read because _shouldInspect is still false.
        /// </summary>
        private List<IInputTracingProtectRule> _inputTracingRules;
        private List<IRequestListeningProtectRule> _requestListeningRules;
        /// <summary>
        /// A single shared result used for short or null inputs and for rules that return null, so
        /// callers never receive a null evaluation from EvaluateInput.
        /// </summary>
        private static readonly InputEvaluation DONT_CARE = new InputEvaluation(EvaluationResult.DONT_CARE);

        public AttackListener(IConfiguration config, ProtectRuleCollection ruleCollection, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs, IExclusionManager exclusionManager, IAnalysisCache analysisCache, IHttpUtility httpUtility, IStackTraceProvider stackTraceProvider)
        {
            _ruleCollection = ruleCollection;
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _exclusionManager = exclusionManager;
            _analysisCache = analysisCache;
            _httpUtility = httpUtility;
            _stackTraceProvider = stackTraceProvider;

            // When the config flag is off, the injected cache is discarded. EvaluateInput then
            // runs unchanged against a cache that stores nothing.
            if (!config.GetBoolValue("protect.analysis_cache.enable"))
            {
                Logging.LogInfo(() => "Protect analysis cache is disabled.");
                _analysisCache = new DisabledAnalysisCache();
            }

            _safeHeaderChecker = new SafeHeaderChecker();
        }

        /// <summary>
        /// Searcher settings are accepted and ignored. Nothing in this listener depends on them.
        /// </summary>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
        }

        public void Configure(ProtectSettings protectSettings, [NotNull] AppProtectSettings appSettings)
        {
            // Missing settings or a missing rule list leave both lists empty and inspection off,
            // so each later hook becomes a no-op.
            if (appSettings?.ProtectionRules == null)
            {
                Logging.LogWarning(() => $"AttackListener.Configure: Did not have protect settings.  Rules will be disabled");
                _inputTracingRules = new List<IInputTracingProtectRule>();
                _requestListeningRules = new List<IRequestListeningProtectRule>();
                _shouldInspect = false;

                return;
            }
            
            // A rule is kept only if some application setting has the same Id and a mode other
            // than OFF. For example, with rules A and B and settings A=BLOCK and B=OFF, only A is
            // kept. A rule that has no setting at all is dropped.
            _inputTracingRules = _ruleCollection.InputTracingRules.Where(rule => appSettings.ProtectionRules.Any(
                appSettting => appSettting.Id == rule.Id && appSettting.Mode != ProtectionMode.OFF)).ToList();
            
            _requestListeningRules = _ruleCollection.RequestListeningRules.Where(rule => appSettings.ProtectionRules.Any(
                appSettting => appSettting.Id == rule.Id && appSettting.Mode != ProtectionMode.OFF)).ToList();

            // Inspection is on if either list is non-empty. An app with only request-listening
            // rules still passes through the hooks, whose input-tracing loops simply run zero
            // times.
            _shouldInspect = _inputTracingRules.Count > 0 || _requestListeningRules.Count > 0;
        }

        public void OnRequestStart([NotNull] RequestContext request)
        {
            // No try block wraps this method, so an AttackBlockedException raised while evaluating
            // any input below propagates straight to the caller.
            if (!_shouldInspect)
            {
                return;
            }
            string uri = request.Uri;
            string queryString = request.QueryString;

            Logging.LogVerbose(() => $"AttackListener.OnRequestStart: Uri: {uri}, qs: {queryString}");

            // These flags are computed once per request so that the per-input exclusion lookups
            // below are skipped entirely when no exclusion of that kind exists.
            var hasQsExcl = _exclusionManager.HasQuerystringExclusions(ExclusionMode.Protect);
            var hasCookieExcl = _exclusionManager.HasCookieExclusions(ExclusionMode.Protect);
            var hasHeaderExcl = _exclusionManager.HasHeaderExclusions(ExclusionMode.Protect);

            // Request-listening rules receive OnRequestStart unless their id is disabled for this
            // URL. Their own inspection happens inside the rule.
            for (var i = 0; i < _requestListeningRules.Count; i++)
            {
                var rule = _requestListeningRules[i];
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri))
                {
                    Logging.LogVerbose(() => $"AttackListener.OnRequestStart: Not inspecting request listening {rule.Id} rule for {uri} due to URL exclusion");
                    continue;
                }
                rule.OnRequestStart(request);
            }

            // Remove rules with URL exclusions
            var inputTracingRulesFiltered = new List<IInputTracingProtectRule>();
            // URL exclusions are resolved once here, so the cookie, query-string and header passes
            // below work only with rules that still apply to this URI.
            for (var i = 0; i < _inputTracingRules.Count; i++)
            {
                var rule = _inputTracingRules[i];
                var ruleId = rule.Id;
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId, uri))
                {
                    Logging.LogVerbose(() => $"AttackListener.OnRequestStart: Not inspecting input tracing {ruleId} rule for {uri} due to URL exclusion");
                    continue;
                }

                inputTracingRulesFiltered.Add(rule);
            }

            // If every input-tracing rule is excluded for this URL, the cookie parse and all
            // header work are skipped.
            if (inputTracingRulesFiltered.Count == 0)
            {
                return;
            }

            // The Cookie header is parsed once and shared by every rule. A null parse result
            // becomes an empty list, so the cookie loops then run zero times.
            var cookies = _httpUtility.ParseCookieHeader(request.GetHeaderValue("Cookie")) ?? new List<NameValuePair>();

            for (var i = 0; i < inputTracingRulesFiltered.Count; i++)
            {
                var rule = inputTracingRulesFiltered[i];
                var ruleId = rule.Id;

                // The URI is evaluated for every rule that accepts it, with no input exclusion
                // check. Only URL exclusions, applied above, can stop it.
                if (rule.AppliesToInputType(UserInputType.URI))
                {
                    OnUriResolved(request, rule, uri);
                }

                // An empty or null query string is never evaluated, which also guarantees that
                // OnQueryStringResolved always receives a non-empty string.
                if (!string.IsNullOrEmpty(queryString))
                {
                    if (rule.AppliesToInputType(UserInputType.QUERYSTRING))
                    {
                        if (hasQsExcl && _exclusionManager.IsQuerystringExclusion(ExclusionMode.Protect, ruleId, uri))
                        {
                            Logging.LogVerbose(() => $"AttackListener.OnRequestStart: Ignoring querystring for {ruleId} on {uri} due to Input exclusion");
                        }
                        else
                        {
                            OnQueryStringResolved(request, rule, queryString);
                        }
                    }
                }
                
                // Cookie names and values are separate input types. A rule may inspect either one,
                // both, or neither, and each type gets its own pass over the cookie list.
                var isCookieName = rule.AppliesToInputType(UserInputType.COOKIE_NAME);
                var isCookieValue = rule.AppliesToInputType(UserInputType.COOKIE_VALUE);

                if (isCookieName)
                {
                    foreach (var cookie in cookies)
                    {
                        if (!string.IsNullOrEmpty(cookie.name))
                        {
                            if (hasCookieExcl && _exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.name))
                            {
                                Logging.LogVerbose(() => $"AttackListener.OnRequestStart: Ignoring cookie names for {ruleId} on {uri} due to Input exclusion");
                            }
                            else
                            {
                                OnCookieNameResolved(request, rule, cookie);
                            }
                        }
                    }
                }

                if (isCookieValue)
                {
                    foreach (var cookie in cookies)
                    {
                        if (!string.IsNullOrEmpty(cookie.value))
                        {
                            // The value exclusion is looked up by cookie name, so excluding a
                            // cookie by name stops both its name and its value from being
                            // evaluated.
                            if (hasCookieExcl && _exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.name))
                            {
                                Logging.LogVerbose(() => $"AttackListener.OnRequestStart: Ignoring cookie values for {ruleId} on {uri} due to Input exclusion");
                            }
                            else
                            {
                                OnCookieValueResolved(request, rule, cookie);
                            }
                        }
                    }
                }
            }

            // Any headers aside from 'Cookie' parsed above
            foreach (var entry in request.Headers)
            {
                var headerName = entry.Key;
                // The value is read back through GetHeaderValue by name rather than taken from the
                // dictionary entry, so headers are inspected in the same form as the Cookie header
                // above.
                var headerValue = request.GetHeaderValue(headerName);

                // Cookie is matched case-insensitively and skipped because its content has already
                // been split into names and values above. Without this check, cookies would be
                // evaluated twice.
                if (string.Compare("Cookie", headerName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    continue;
                }

                // Headers that SafeHeaderChecker accepts are skipped for all rules. This check
                // runs once per header, before the per-rule loop.
                if (!_safeHeaderChecker.IsSafeHeaderValue(headerName, headerValue))
                {
                    for (int inputTracingRuleIterator = 0; inputTracingRuleIterator < inputTracingRulesFiltered.Count; inputTracingRuleIterator++)
                    {
                        var inputTracingRule = inputTracingRulesFiltered[inputTracingRuleIterator];
                        var ruleId = inputTracingRule.Id;

                        if (inputTracingRule.AppliesToInputType(UserInputType.HEADER))
                        {
                            if (!string.IsNullOrEmpty(headerValue))
                            {
                                if (hasHeaderExcl && _exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.HEADER, headerName))
                                {
                                    Logging.LogVerbose(() => $"AttackListener.OnRequestStart: Ignoring header for {ruleId} on {uri} due to Input exclusion");
                                }
                                else
                                {
                                    // Header findings go through OnRequestStarted, which evaluates
                                    // the value as a HEADER input under the header's name.
                                    OnRequestStarted(request, inputTracingRule, headerName, headerValue);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called once per parameter name with all of its values. It evaluates the name once (if
        /// the rule asks for names) and each value separately (if the rule asks for values). Any
        /// other exception is logged and swallowed so that a scanning failure cannot break the
        /// request. An AttackBlockedException is stored on the request and rethrown.
        /// </summary>
        public void OnParameterResolved([NotNull] RequestContext request, string parameterName, IList<string> parameterValues)
        {
            try
            {
                if (!_shouldInspect)
                {
                    return;
                }

                // This throw happens inside the outer try, so it reaches the final catch below and
                // is logged rather than propagated to the caller.
                if (parameterValues == null)
                {
                    throw new ArgumentNullException(nameof(parameterValues));
                }
                var uri = request.Uri;

                for (var i = 0; i < _inputTracingRules.Count; i++)
                {
                    var rule = _inputTracingRules[i];
                    var applyNames = rule.AppliesToInputType(UserInputType.PARAMETER_NAME);
                    var applyValues = rule.AppliesToInputType(UserInputType.PARAMETER_VALUE);

                    if (!applyValues && !applyNames)
                    {
                        continue;
                    }

                    // ASP.NET framework fields are skipped for both names and values. The check is
                    // repeated for each rule that inspects parameters.
                    if (AspNetUtil.IsAspNetFrameworkField(parameterName))
                    {
                        Logging.LogVerbose(() => $"AttackListener.OnParameterResolved: {rule.Id} skip check of ASP.NET framework parameter value - {parameterName}");
                        continue;
                    }

                    var ruleId = rule.Id;
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId, request.Uri))
                    {
                        Logging.LogVerbose(() => $"AttackListener.OnParameterResolved: Ignoring parameter input scanning for rule {ruleId} on {uri} due to URL exclusion");
                        continue;
                    }

                    var hasParamInputExclusions = _exclusionManager.HasParameterExclusions(ExclusionMode.Protect);
                    // A null or empty parameter name counts as excluded, so neither its name nor
                    // its values are evaluated for any rule.
                    var hasInputParamExclusion = string.IsNullOrEmpty(parameterName) || (hasParamInputExclusions && _exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.PARAMETER, parameterName));

                    Logging.LogVerbose(() => $"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: {ruleId} - " +
                        $"RaspRuleParameterListener.OnParameterResolved: Excluded: {hasInputParamExclusion}, Uri: {uri}, parameter: {parameterName}");

                    if (!hasInputParamExclusion)
                    {
                        if (applyNames)
                        {
                            // Only the first value accompanies the name, as the value recorded
                            // with a name finding. For values ["1","2"], the name is checked once
                            // and stored with "1". An empty list stores "".
                            var parameterValue = parameterValues.Count > 0 ? parameterValues[0] : "";
                            try
                            {
                                OnParameterResolved(request, rule, parameterName, parameterValue);
                            } 
                            catch (AttackBlockedException abe)
                            {
                                // The block is stored on the ProtectContext before rethrowing, so
                                // later stages of the request can still see it even if user code
                                // catches the exception while iterating parameters.
                                request.ProtectContext.PendingBlockException = abe;
                                throw;
                            }
                            catch (Exception e)
                            {
                                Logging.LogError($"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: " +
                                    $"Problem scanning parameter name {parameterName} for {rule.Id}.  Error: {e}");
                            }
                        }

                        if (applyValues)
                        {
                            // Each value is evaluated on its own. A non-blocking error on one
                            // value is logged and the loop moves on to the next value.
                            for (var parameterValueIterator = 0; parameterValueIterator < parameterValues.Count; parameterValueIterator++)
                            {
                                var parameterValue = parameterValues[parameterValueIterator];

                                try
                                {
                                    OnParameterResolved(request, rule, parameterName, parameterValue, UserInputDocumentType.NORMAL, null);
                                }
                                catch (AttackBlockedException abe)
                                {
                                    request.ProtectContext.PendingBlockException = abe;
                                    throw;
                                }
                                catch (Exception e)
                                {
                                    Logging.LogError($"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: " +
                                        $"Problem scanning parameter value {parameterValue ?? "null"} for {parameterName} for {rule.Id}.  Error: {e}");
                                }
                            }
                        }
                    }
                }
            }
            catch (AttackBlockedException)
            {
                // any user code that iterates over parameters needs to receive this exception.
                throw;
            }
            catch (Exception e)
            {
                // This catch handles any failure outside the per-item handlers, including a null
                // values list.
                Logging.LogError($"{nameof(AttackListener)}.{nameof(OnParameterResolved)}: " +
                    $"Unexpected error scanning parameters:{e}");
            }
        }

        /// <summary>
        /// Evaluates a multipart file name for every rule that inspects MULTIPART_NAME, unless that
        /// rule is URL-excluded. Error handling follows OnParameterResolved: a block is stored on
        /// the request and rethrown, and anything else is logged.
        /// </summary>
        public void OnFileUploadResolved([NotNull] RequestContext request, string fileName)
        {
            if (!_shouldInspect)
            {
                return;
            }

            try
            {
                for (var i = 0; i < _inputTracingRules.Count; i++)
                {
                    var rule = _inputTracingRules[i];
                    if (!rule.AppliesToInputType(UserInputType.MULTIPART_NAME))
                    {
                        continue;
                    }

                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri))
                    {
                        Logging.LogVerbose(() => $"AttackListener.OnFileUploadResolved: Ignoring file upload name scanning for rule {rule.Id} on {request.Uri} due to URL exclusion");
                    }
                    else
                    {
                        try
                        {
                            OnFileUploadResolved(request, rule, fileName);
                        } 
                        catch (AttackBlockedException abe)
                        {
                            request.ProtectContext.PendingBlockException = abe;
                            throw;
                        }
                        catch (Exception e)
                        {
                            Logging.LogError($"{nameof(AttackListener)}.{nameof(OnFileUploadResolved)}: Problem scanning multipart name {fileName} for {rule.Id}.  Error: {e}");
                        }
                    }
                }
            }
            catch (AttackBlockedException)
            {
                // any user code that iterates over parameters needs to receive this exception.
                throw;
            }
            catch (Exception e)
            {
                Logging.LogError(() => $"{nameof(AttackListener)}.{nameof(OnFileUploadResolved)}: Unexpected error scanning multipart file names: {e}");
            }
        }

        /// <summary>
        /// Returns true only for a PARAMETER_NAME that is an ASP.NET framework field. For every
        /// other input type, it returns false.
        /// </summary>
        static bool IsFrameworkInput(UserInputType t, string name)
        {
            switch(t)
            {
                case UserInputType.PARAMETER_NAME:

                    if (AspNetUtil.IsAspNetFrameworkField(name))
                    {
                        return true;
                    }

                    break;
            }
            return false;
        }


        /// <summary>
        /// Produces the evaluation for one input under one rule. Short or null values become
        /// DONT_CARE. Otherwise the result comes from the cache, keyed by value and rule id, or
        /// from the rule itself on a cache miss. If the result is a matched signature under a
        /// BLOCK_AT_PERIMETER rule, this method throws instead of returning.
        /// </summary>
        InputEvaluation EvaluateInput(UserInputType type, string name, string value, IInputTracingProtectRule rule)
        {
            var ruleId = rule.Id;

            InputEvaluation eval;
            // The length check runs before the cache lookup, so short values are neither stored in
            // nor read from the cache.
            if (value == null || value.Length < MINIMUM_CACHED_RESULT_ANALYSIS_SIZE)
            {
                eval = DONT_CARE;
            }
            else
            {
                // Because the cache key is the value plus the rule id, the same string seen as a
                // header and later as a parameter reuses the first result, even though the input
                // type and name differ.
                var cachedResult = _analysisCache.GetCachedResultFor(value, ruleId);

                if (cachedResult == null)
                {
                    // Traits are computed only on a cache miss. A null result from the rule is
                    // stored as DONT_CARE, so later hits return that same answer.
                    var traits = ProtectHelper.GetCommonTraits(value);
                    eval = rule.EvaluateInput(type, name, value, traits) ?? DONT_CARE;

                    Logging.LogVerbose(() => $"{ruleId} - evaluated {type} name: {name}, value: {value}.  Result: {eval?.Result.ToString() ?? "null"}");

                    // Results for framework parameter names are not cached. That keeps a skipped
                    // framework field from deciding the result for the same string arriving as
                    // another input.
                    if (!IsFrameworkInput(type, name))
                    {
                        _analysisCache.SaveResult(value, ruleId, eval);
                    }
                }
                else
                {
                    Logging.LogVerbose(() => $"{ruleId} - cached result for {type} name: {name}, value: {value}.  Result: {cachedResult?.Result.ToString()}");

                    eval = cachedResult;
                }
            }

            // The block applies whether the match came from the cache or from a fresh evaluation.
            // The exception is thrown on every matching input, but the sample is recorded only for
            // the first one in a request.
            if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE && rule.Mode == ProtectionMode.BLOCK_AT_PERIMETER)
            {
                var requestContext = _requestContext.Current;
                // If there is no current request context or protect context, nothing is recorded,
                // but the exception is still thrown below.
                if (requestContext?.ProtectContext != null && !requestContext.ProtectContext.BlockAtEntryAlreadyRecorded)
                {
                    RecordBlockOnEntryAttempt(requestContext, rule, type, name, value, eval);
                    requestContext.ProtectContext.BlockAtEntryAlreadyRecorded = true;
                }
                Logging.LogDebug(() => $"Attack detected. BlockAtEntry was true - throwing exception. Rule: {rule.Id} type: {type} name: {name} value: {value}.");
                // using the external bool, only a single occurrence of the block at entry event will ever be recorded.
                throw new AttackBlockedException($"Attack detected and blocked by {rule.Id}", true);
            }

            return eval;
        }

        /// <summary>
        /// Builds a confirmed, not-effective input stamped with the current UTC time and a captured
        /// stack. It then logs the block and records the sample as BlockedOnEntry.
        /// </summary>
        void RecordBlockOnEntryAttempt(RequestContext requestContext, IInputTracingProtectRule rule, UserInputType type, string name, string value, InputEvaluation evaluation)
        {
            UserInputDTM input = new UserInputDTM()
            {
                Type = type,
                Name = name,
                Value = value,
                Filters = evaluation.Filters.ToList(),
                ConfirmedAttack = true,
                Effective = false,
                Time = DateTime.UtcNow
            };

            var sample = new ProtectRuleSampleDTM
            {
                Input = input,
                Blocked = true,
                Stack = _stackTraceProvider.GenerateProtectStackTrace(),
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            // The log entry is written first, and the sample is recorded from the same input
            // object afterwards.
            _protectLogs.LogSuccessfulAttack(rule.Id, sample.Input, RuleAttackResult.BlockedOnEntry);

            _sampleRecorder.RecordSample(requestContext, rule.Id, sample, RuleAttackResult.BlockedOnEntry, true);
        }

        /// <summary>
        /// Input-tracing rules turn their stored inputs into samples first, and request-listening
        /// rules then run their end hooks. Whatever happens, the protect context is cleared
        /// afterwards, so stored inputs never carry over into another request.
        /// </summary>
        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            if (!_shouldInspect)
            {
                return;
            }

            // With no request or no protect context there is nothing to sample or clear, so the
            // method returns before the try block.
            ProtectContext protectContext = request?.ProtectContext;

            if (protectContext == null)
            {
                return;
            }

            // The clear sits in a finally block, so it runs even when an exception escapes the
            // input-tracing loop (which has no catch here) or an AttackBlockedException is
            // rethrown below.
            try
            {
                // GetInputs returns what the per-input handlers saved under this rule's id during
                // the request.
                for (int inputTracingRuleIterator = 0; inputTracingRuleIterator < _inputTracingRules.Count; inputTracingRuleIterator++)
                {
                    var rule = _inputTracingRules[inputTracingRuleIterator];
                    var inputs = protectContext.GetInputs(rule.Id);
                    OnRequestEnded(request, rule, inputs);
                }
                // Errors from request-listening end hooks are logged, except
                // AttackBlockedException, which is rethrown so the caller still sees the block.
                try
                {
                    for (int requestListeningRuleIterator = 0; requestListeningRuleIterator < _requestListeningRules.Count; requestListeningRuleIterator++)
                    {
                        var rule = _requestListeningRules[requestListeningRuleIterator];
                        // The URL exclusion is checked again at the end, so a rule excluded for
                        // this URI skips both its start and its end hook.
                        if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri))
                        {
                            Logging.LogVerbose(() => $"AttackListener.OnRequestEnd: Url exclusion - {request.Uri}");
                        }
                        else
                        {
                            rule.OnRequestEnd(request, response);
                        }
                    }
                }
                catch (AttackBlockedException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Logging.LogError($"{nameof(AttackListener)}.{nameof(OnRequestEnd)}: Unexpected error on request end: {e}");
                }
            } 
            finally
            {
                // `using` and `Dispose` aren't flexible enough for defer.
                protectContext.Clear();
            }
        }

        /// <summary>
        /// Creates efficacy samples for the inputs seen on the request
        /// </summary>
        void OnRequestEnded(RequestContext requestContext, IInputTracingProtectRule rule, List<UserInputDTM> inputs)
        {
            // Holds the last QUERYSTRING input seen. At most one is expected, since OnRequestStart
            // evaluates the query string once per rule.
            UserInputDTM queryStringInput = null;
            var anyParameterEffective = false;

            // Records one sample for each confirmed attack that was never marked Effective.
            // Parameter-effectiveness is tracked across the loop so the query string decision
            // below can be made after every input has been seen.
            for (var inputIterator = 0; inputIterator < inputs.Count; inputIterator++)
            {
                var input = inputs[inputIterator];

                if (input.Type == UserInputType.QUERYSTRING)
                {
                    queryStringInput = input;
                }

                // Query string inputs are left out here because they get their own decision after
                // the loop.
                var isIneffectiveAttack = input.ConfirmedAttack && !input.Effective && input.Type != UserInputType.QUERYSTRING;
                // Any confirmed and effective parameter name or value suppresses the query string
                // sample below.
                var isParameterAndEffective = (input.Type == UserInputType.PARAMETER_NAME || input.Type == UserInputType.PARAMETER_VALUE) && input.ConfirmedAttack && input.Effective;

                anyParameterEffective = anyParameterEffective || isParameterAndEffective;

                if (isIneffectiveAttack)
                {
                    var sampleResult = AttackResultForSample(rule.Id, input.ConfirmedAttack);
                    var sample = new ProtectRuleSampleDTM
                    {
                        Input = input,
                        Timestamp = new ProtectRuleSampleTimestamp(input.Time)
                    };

                    _sampleRecorder.RecordSample(requestContext, rule.Id, sample, sampleResult, true);
                }
            }
            // The query string sample is recorded as Ineffective whether it was confirmed or only
            // worth watching. For example, a WORTH_WATCHING query string plus an ineffective
            // parameter attack produces two samples, but if any parameter was effective, only the
            // ineffective confirmed inputs produce samples.
            if (queryStringInput != null && !anyParameterEffective) 
            {
                var sample = new ProtectRuleSampleDTM
                {
                    Input = queryStringInput,
                    Timestamp = new ProtectRuleSampleTimestamp(queryStringInput.Time)
                };

                var sampleResult = RuleAttackResult.Ineffective;

                _sampleRecorder.RecordSample(requestContext, rule.Id, sample, sampleResult, true);
            }
        }

        /// <summary>
        /// The only caller passes true. Under true, the rule id "unsafe-file-upload" yields
        /// Suspicious and every other id yields Ineffective.
        /// </summary>
        RuleAttackResult AttackResultForSample(string ruleId, bool confirmedAttack)
        {
            if (confirmedAttack)
            {
                if (ruleId == "unsafe-file-upload") 
                { 
                    return RuleAttackResult.Suspicious;
                }
            }

            return RuleAttackResult.Ineffective;
        }

        /// <summary>
        /// Record any attack events seen on a request body.
        /// </summary>
        public void OnBodyInputReceived([NotNull] RequestContext request, BodyParsingInput input)
        {
            // Each body field arrives separately. Every rule that inspects BODY and is not
            // excluded evaluates the field through HandleAttackForBody.
            if (!_shouldInspect)
            {
                return;
            }

            for (var i = 0; i < _inputTracingRules.Count; i++)
            {
                var rule = _inputTracingRules[i];
                if (!rule.AppliesToInputType(UserInputType.BODY))
                {
                    continue;
                }

                // A URL exclusion is logged as a URL exclusion. Only then is the body-specific
                // exclusion checked, with its own log message.
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri))
                {
                    Logging.LogVerbose(() => $"AttackListener.OnBodyInputReceived: Url exclusion: {input.Value}, Uri: {request.Uri}, field: {input.Name}");
                    continue;
                }
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request.Uri) || _exclusionManager.IsBodyExclusion(ExclusionMode.Protect, rule.Id, request.Uri))
                {
                    Logging.LogVerbose(() => $"AttackListener.OnBodyInputReceived: Body exclusion: {input.Value}, Uri: {request.Uri}, field: {input.Name}");
                    continue;
                }

                // Unlike the parameter hooks, this call has no try block, so any exception from
                // evaluation, including a block, propagates to the caller.
                HandleAttackForBody(request, rule, input);
            }
        }

        /// <summary>
        /// The URI is evaluated with no name. The handlers from here down share one pattern:
        /// DONT_CARE is logged and dropped, a matched signature is stored as a confirmed attack,
        /// WORTH_WATCHING is stored unconfirmed, and any other result is ignored.
        /// </summary>
        void OnUriResolved(RequestContext requestContext, IInputTracingProtectRule rule, string uriPath)
        {
            var eval = EvaluateInput(UserInputType.URI, null, uriPath, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            // Reaching a stored case implies the value was non-null and at least four characters
            // long, because anything shorter became DONT_CARE in EvaluateInput.
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uriPath);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uriPath);
                    input = ForUri(uriPath);
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.URI, string.Empty, uriPath);
                    input = ForUri(uriPath);
                    break;
                default:
                    return;
            }

            // Inputs are saved with the rule's filters under the rule id. OnRequestEnd later reads
            // them back to build samples.
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// This method is only reached with a non-empty query string. The caller guarantees that,
        /// and it lets ForQueryString trim without a null check.
        /// </summary>
        void OnQueryStringResolved(RequestContext requestContext, IInputTracingProtectRule rule, string queryString)
        {
            var eval = EvaluateInput(UserInputType.QUERYSTRING, null, queryString, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, queryString);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, queryString);
                    input = ForQueryString(queryString);
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.QUERYSTRING, string.Empty, queryString);
                    input = ForQueryString(queryString);
                    break;
                default:
                    return;
            }
            // Always a single qs input for the request, but it's stored along with any other inputs that the rule is handling.
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// Evaluates one header value as a HEADER input, passing the header name alongside it.
        /// </summary>
        void OnRequestStarted(RequestContext requestContext, IInputTracingProtectRule rule, string headerName, string headerValue)
        {
            var eval = EvaluateInput(UserInputType.HEADER, headerName, headerValue, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.HEADER, headerName, headerValue);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.HEADER, headerName, headerValue);
                    input = ForHeader(headerName, headerValue);
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.HEADER, headerName, headerValue);
                    input = ForHeader(headerName, headerValue);
                    break;
                default:
                    return;
            }
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// Evaluates the parameter name itself, passing it as both name and value. The parameter
        /// value is used only in the log entries and the stored input, so the cache here is keyed
        /// by the name string.
        /// </summary>
        void OnParameterResolved(RequestContext requestContext, IInputTracingProtectRule rule, string parameterName, string parameterValue)
        {
            // The name is also what must reach four characters. For example, a parameter named
            // "id" is never evaluated by any rule, whatever its value.
            var eval = EvaluateInput(UserInputType.PARAMETER_NAME, parameterName, parameterName, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    input = ForParameterName(parameterName, parameterValue);
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_NAME, parameterName, parameterValue);
                    input = ForParameterName(parameterName, parameterValue);
                    break;
                default:
                    return;
            }
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// The file name is the evaluated value and is also stored as both name and value of the
        /// input.
        /// </summary>
        void OnFileUploadResolved(RequestContext requestContext, IInputTracingProtectRule rule, string fileName)
        {
            var eval = EvaluateInput(UserInputType.MULTIPART_NAME, fileName, fileName, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.MULTIPART_NAME, fileName, fileName);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.MULTIPART_NAME, fileName, fileName);
                    input = ForMultipartName(fileName);
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.MULTIPART_NAME, fileName, fileName);
                    input = ForMultipartName(fileName);
                    break;
                default:
                    return;
            }
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// Evaluates one parameter value. The document type and path are copied onto the stored
        /// input only for confirmed matches, while WORTH_WATCHING inputs keep the builder's
        /// defaults.
        /// </summary>
        void OnParameterResolved(RequestContext requestContext, IInputTracingProtectRule rule, string parameterName, string parameterValue, UserInputDocumentType docType, string documentPath)
        {
            var eval = EvaluateInput(UserInputType.PARAMETER_VALUE, parameterName, parameterValue, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    input = ForParameterValue(parameterName, parameterValue);
                    // The public hook always passes NORMAL and a null path, so confirmed parameter
                    // inputs from that route carry those values.
                    input.DocumentType = docType;
                    input.DocumentPath = documentPath;
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.PARAMETER_VALUE, parameterName, parameterValue);
                    input = ForParameterValue(parameterName, parameterValue);
                    break;
                default:
                    return;
            }
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// Evaluates a body field under its own name. The stored input type is then chosen from the
        /// request content type, so the same evaluation can be recorded as BODY, XML_VALUE or
        /// JSON_VALUE.
        /// </summary>
        void HandleAttackForBody(RequestContext requestContext, IInputTracingProtectRule rule, BodyParsingInput bodyParsingInput)
        {
            InputEvaluation eval = EvaluateInput(UserInputType.BODY, bodyParsingInput.Name, bodyParsingInput.Value, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    // The input object is built even for DONT_CARE, so the no-match log uses the
                    // content-type-based type and the trimmed value.
                    input = ForBody(bodyParsingInput, requestContext);
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, input.Type, input.Name, input.Value);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    input = ForBody(bodyParsingInput, requestContext);
                    input.ConfirmedAttack = true;
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, input.Type, input.Name, input.Value);
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    input = ForBody(bodyParsingInput, requestContext);
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, input.Type, input.Name, input.Value);
                    break;
                default:
                    return;
            }
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// Evaluates a cookie name, passing the name as both name and value, and carries the
        /// cookie's value only into logs and the stored input.
        /// </summary>
        void OnCookieNameResolved(RequestContext requestContext, IInputTracingProtectRule rule, NameValuePair nameValuePair)
        {
            var key = nameValuePair.name;
            var value = nameValuePair.value;
            // As with parameter names, a cookie name shorter than four characters is never
            // evaluated.
            InputEvaluation eval = EvaluateInput(UserInputType.COOKIE_NAME, key, key, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.COOKIE_NAME, key, value);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.COOKIE_NAME, key, value);
                    input = ForCookieName(key, value);
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.COOKIE_NAME, key, value);
                    input = ForCookieName(key, value);
                    break;
                default:
                    return;
            }
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }

        /// <summary>
        /// Evaluates the cookie value under the cookie's name.
        /// </summary>
        void OnCookieValueResolved(RequestContext requestContext, IInputTracingProtectRule rule, NameValuePair nameValuePair)
        {
            var key = nameValuePair.name;
            var value = nameValuePair.value;
            // The caller only gets here for a non-empty value, but values under four characters
            // still come back as DONT_CARE and are only logged.
            var eval = EvaluateInput(UserInputType.COOKIE_VALUE, key, value, rule);

            if (eval == null)
            {
                return;
            }

            UserInputDTM input;
            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    _protectLogs.LogNoAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, key, value);
                    return;
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, key, value);
                    input = ForCookieValue(key, value);
                    input.ConfirmedAttack = true;
                    break;
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, UserInputType.COOKIE_VALUE, key, value);
                    input = ForCookieValue(key, value);
                    break;
                default:
                    return;
            }
            requestContext.ProtectContext.SaveInput(rule.Id, input, eval.Filters);
        }


        #region UserInput DTM's
        /// <summary>
        /// The value carried with a cookie name was never evaluated and may be null, so it is
        /// trimmed only when present.
        /// </summary>
        static UserInputDTM ForCookieName(string name, string value)
        {
            return new UserInputDTM
            {
                Name = name,
                Value = value?.Trim(),
                Type = UserInputType.COOKIE_NAME
            };
        }

        /// <summary>
        /// Trims the path without a null guard. That holds because this builder is only reached
        /// after an evaluation other than DONT_CARE, which needs a value of at least four
        /// characters.
        /// </summary>
        static UserInputDTM ForUri(string uriPath)
        {
            return new UserInputDTM
            {
                Value = uriPath.Trim(),
                Type = UserInputType.URI
            };
        }

        /// <summary>
        /// Also trims without a null guard, which holds because callers reach this builder only
        /// with a non-empty, evaluated query string.
        /// </summary>
        static UserInputDTM ForQueryString(string queryString)
        {
            return new UserInputDTM
            {
                Value = queryString.Trim(),
                Type = UserInputType.QUERYSTRING
            };

        }

        /// <summary>
        /// Header values are trimmed before storage, while the value the rule evaluated was the
        /// untrimmed one.
        /// </summary>
        static UserInputDTM ForHeader(string headerName, string headerValue)
        {
            return new UserInputDTM
            {
                Name = headerName,
                Value = headerValue?.Trim(),
                Type = UserInputType.HEADER
            };
        }

        static UserInputDTM ForParameterName(string parameterName, string parameterValue)
        {
            return new UserInputDTM
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_NAME
            };
        }

        /// <summary>
        /// The file name is stored untrimmed as both name and value, matching exactly what
        /// EvaluateInput was given.
        /// </summary>
        static UserInputDTM ForMultipartName(string parameterName)
        {
            return new UserInputDTM
            {
                Name = parameterName,
                Value = parameterName,
                Type = UserInputType.MULTIPART_NAME
            };
        }

        static UserInputDTM ForParameterValue(string parameterName, string parameterValue)
        {
            return new UserInputDTM
            {
                Name = parameterName,
                Value = parameterValue?.Trim(),
                Type = UserInputType.PARAMETER_VALUE
            };
        }

        /// <summary>
        /// Starts as a BODY input and switches type based on a case-sensitive search of the content
        /// type. For example, "application/json" gives JSON_VALUE, "text/xml" gives XML_VALUE, and
        /// "application/x-www-form-urlencoded" stays BODY.
        /// </summary>
        static UserInputDTM ForBody(BodyParsingInput input, RequestContext requestContext)
        {
            var dtm = new UserInputDTM
            {
                Name = input.Name,
                Value = input.Value?.Trim(),
                Type = UserInputType.BODY
            };
            var contentType = requestContext.ContentType;
            if (!string.IsNullOrEmpty(contentType))
            {
                // XML is tested before JSON, so a content type containing both substrings becomes
                // XML_VALUE.
                if (contentType.Contains("xml"))
                {
                    dtm.Type = UserInputType.XML_VALUE;
                }
                else if (contentType.Contains("json"))
                {
                    dtm.Type = UserInputType.JSON_VALUE;
                }
            }
            return dtm;
        }

        /// <summary>
        /// Cookie values are trimmed for storage. Callers reach this builder only with a non-empty
        /// value that passed evaluation.
        /// </summary>
        static UserInputDTM ForCookieValue(string name, string value)
        {
            return new UserInputDTM
            {
                Name = name,
                Value = value?.Trim(),
                Type = UserInputType.COOKIE_VALUE
            };
        }
        #endregion
    }
}
