/*
 * Inspects incoming requests for a runtime protection feature, deciding which protection rules run
 * on them and turning rule evaluations into logs, saved inputs and recorded samples. Configure
 * must run first: it keeps only the rules whose settings are present with a mode other than OFF,
 * and until then OnRequestStart returns at once. On each request, request-listening rules are
 * called directly, while input-tracing rules that survive URL and queue exclusions get one batch
 * row per rule and input (URI, cookie names, cookie values, then headers), which goes to
 * EvaluateBatch. ProcessResult maps one evaluation to a log entry and a saved input, and
 * SendIneffectiveConfirmedAttacks records samples for confirmed attacks that were not effective.
 */
using LanlaTra.Sensors.Model;
using LanlaTra.Plugins.Rasp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Telrario.AgentLib;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Telemetry.Performance;
using LanlaTra.Utilities;
using NLog;
using DalteNo.TeamServerMessages;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.AgentLib
{
    public partial class AgentLibAttackListener : IAttackListener
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AgentLibAttackListener");

        private readonly ProtectRuleCollection _ruleCollection;

        private readonly IProtectSampleRecorder _sampleRecorder;

        private readonly IProtectLogsManager _protectLogs;

        private readonly IExclusionManager _exclusionManager;

        private readonly IHttpUtility _httpUtility;

        private readonly SafeHeaderChecker _safeHeaderChecker;

        private readonly IStackTraceProvider _stackTraceProvider;

        private readonly IProbeAnalysisQueue _probeAnalysisQueue;

        private readonly IProtectAgentLib _protectAgentLib;

        private readonly IPerformanceTracker _performanceTracker;

        /// <summary>
        /// Computed once in the constructor and true only when both configuration keys are true, so
        /// the per-rule-type metrics are set up only in that case.
        /// </summary>
        private readonly bool _performanceTimingsEnabled;

        /// <summary>
        /// Shared instance holding a DONT_CARE result, created once for the whole type.
        /// </summary>
        private static readonly InputEvaluation Ignored = new InputEvaluation(EvaluationResult.DONT_CARE);

        /// <summary>
        /// Stays false until Configure finds at least one enabled rule of either kind, and
        /// OnRequestStart returns immediately while it is false.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Replaced as a whole by each Configure call rather than edited, and starts empty so
        /// nothing runs before configuration.
        /// </summary>
        private List<IInputTracingProtectRule> _enabledInputTracingRules = new();

        private List<IRequestListeningProtectRule> _enabledRequestListeningRules = new();

        public AgentLibAttackListener(
            ProtectRuleCollection ruleCollection,
            IProtectSampleRecorder sampleRecorder,
            IProtectLogsManager protectLogs,
            IExclusionManager exclusionManager,
            IHttpUtility httpUtility,
            IStackTraceProvider stackTraceProvider,
            IProbeAnalysisQueue probeAnalysisQueue,
            IProtectAgentLib protectAgentLib,
            IPerformanceTracker performanceTracker,
            DalteNo.Configurations.IConfiguration configuration)
        {
            _ruleCollection = ruleCollection;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            // Created here rather than passed in, so every listener gets its own checker.
            _safeHeaderChecker = new SafeHeaderChecker();
            _stackTraceProvider = stackTraceProvider;
            _probeAnalysisQueue = probeAnalysisQueue;
            _protectAgentLib = protectAgentLib;
            _performanceTracker = performanceTracker;
            _performanceTimingsEnabled = configuration.GetBoolValue("protect.enable")
                                         && configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
            if (_performanceTimingsEnabled)
            {
                // Registers one source metric for every value of the RuleType enum, converting
                // each to its metric name through AgentLibHelper.
                foreach (var ruleType in Enum.GetValues(typeof(RuleType)).Cast<RuleType>())
                {
                    var metricName = AgentLibHelper.ConvertRuleTypeToMetricName(ruleType);
                    _performanceTracker.SetupSourceMetric(metricName);
                }
            }
        }

        /// <summary>
        /// Does nothing with the searcher settings; only the rule settings passed to Configure
        /// change what this listener inspects.
        /// </summary>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
        }

        public void Configure(Model.ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // The property pattern matches only when appSettings and its ProtectionRules are both
            // non-null, so a null appSettings also falls to the default branch and disables every
            // rule.
            switch (appSettings)
            {
                case { ProtectionRules: { } }:
                    // A rule is kept only if some setting has the same Id and a mode other than
                    // OFF; rules missing from the settings are off. Example: settings A=OFF,
                    // B=BLOCK with collection rules A, B, C keep only B.
                    _enabledInputTracingRules = _ruleCollection.InputTracingRules.Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != ProtectionMode.OFF)).ToList();
                    _enabledRequestListeningRules = _ruleCollection.RequestListeningRules.Where(r => appSettings.ProtectionRules.Any(pr => pr.Id == r.Id && pr.Mode != ProtectionMode.OFF)).ToList();
                    break;
                default:
                    Logger.Warn("Configure: Did not have protect settings. Rules will be disabled");
                    _enabledInputTracingRules = new List<IInputTracingProtectRule>();
                    _enabledRequestListeningRules = new List<IRequestListeningProtectRule>();
                    break;
            }

            // Worked through the example above, one kept rule makes this true; with both lists
            // empty, requests are skipped entirely.
            _enabled = _enabledInputTracingRules.Count > 0 || _enabledRequestListeningRules.Count > 0;
        }

        public void OnRequestStart(ProtectInfo protectInfo)
        {
            if (!_enabled)
            {
                return;
            }

            // RequestData may be null, and then uri and queryString are null too; the later code
            // guards those cases.
            var requestData = protectInfo.RequestData;
            var queryString = requestData?.QueryString;
            var uri = requestData?.Uri;
            // The lambda defers building the message until trace logging is actually on.
            Logger.Trace(() => $"OnRequestStart: Uri: {uri ?? "<null>"}, QueryString: {queryString ?? "<null>"}");

            // Looked up once per request so the per-cookie and per-header loops can skip
            // IsInputExclusion calls when no exclusions of that kind exist.
            var hasCookieExclusions = _exclusionManager.HasCookieExclusions(ExclusionMode.Protect);
            var hasHeaderExclusions = _exclusionManager.HasHeaderExclusions(ExclusionMode.Protect);

            // First, check to see if any request listening rules are enabled
            for (var i = 0; i < _enabledRequestListeningRules.Count; i++)
            {
                var rule = _enabledRequestListeningRules[i];
                // A URL exclusion turns off only this rule for this URI; other rules are still
                // checked.
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out var urlExclusionName))
                {
                    Logger.Trace(() => $"OnRequestStart: Not inspecting request listening {rule.Id} rule for {uri} due to URL exclusion named '{urlExclusionName}'");
                    continue;
                }

                // The queue exclusion applies only when there is request activity and it carries
                // queue-name supplemental data; otherwise only the URL check filters the rule.
                if (protectInfo.RequestActivity != null)
                {
                    if (protectInfo.RequestActivity.TryGetSupplementalData(FindingProperties.QueueName, out var queueName)
                        && _exclusionManager.IsQueueExclusion(ExclusionMode.Protect, rule.Id, queueName, out var queueExclusionName))
                    {
                        Logger.Trace(() => $"OnRequestStart: Not inspecting request listening {rule.Id} rule for '{queueName}' due to Queue exclusion named '{queueExclusionName}'");
                        continue;
                    }
                }

                // Request-listening rules get the whole ProtectInfo and never enter the input
                // batch built below.
                rule.OnRequestStart(protectInfo);
            }

            // Next, check to see if there are any other rules that will need processing on the request.  We want to avoid doing
            // this next set of stuff if we can avoid it.
            var activeRuleIds = new List<IInputTracingProtectRule>();
            // Uses the same URL and queue filters as the loop above; despite its name,
            // activeRuleIds holds the rule objects themselves.
            for (var i = 0; i < _enabledInputTracingRules.Count; i++)
            {
                var rule = _enabledInputTracingRules[i];
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out var urlExclusionName))
                {
                    Logger.Trace(() => $"OnRequestStart: Not inspecting input tracing {rule.Id} rule for {uri} due to URL exclusion named '{urlExclusionName}'");
                    continue;
                }

                if (protectInfo.RequestActivity != null)
                {
                    if (protectInfo.RequestActivity.TryGetSupplementalData(FindingProperties.QueueName, out var queueName)
                        && _exclusionManager.IsQueueExclusion(ExclusionMode.Protect, rule.Id, queueName, out var queueExclusionName))
                    {
                        Logger.Trace(() => $"OnRequestStart: Not inspecting input tracing {rule.Id} rule for '{queueName}' due to Queue exclusion named '{queueExclusionName}'");
                        continue;
                    }
                }

                activeRuleIds.Add(rule);
            }

            // With no surviving input-tracing rule, cookie parsing and header scanning are skipped
            // entirely.
            if (activeRuleIds.Count == 0)
            {
                return;
            }

            var batch = new List<RuleInfo>();

            // Then we evaluate the URI and cookies.
            var cookieHeader = _httpUtility.ParseCookieHeader(requestData?.GetHeaderValue("Cookie"));
            // A null parse result becomes an empty list, so the cookie loops below run zero times
            // and no null check is needed there.
            cookieHeader ??= new List<ParsedNameValue>();

            // URI and cookie rows are added rule by rule: for each rule, its URI row, then every
            // cookie name, then every cookie value. Example: 2 rules, uri "/x" and one cookie a=b
            // give 2 × 3 = 6 rows.
            for (var i = 0; i < activeRuleIds.Count; i++)
            {
                var rule = activeRuleIds[i];

                var ruleId = rule.Id;

                // A null or empty URI adds no URI row, but cookies are still evaluated.
                if (!string.IsNullOrEmpty(uri))
                {
                    batch.Add(new RuleInfo(rule, UserInputType.URI, null, uri));
                }

                // Names and values each get their own rows;
                foreach (var cookie in cookieHeader)
                {
                    if (!string.IsNullOrEmpty(cookie.Name))
                    {
                        // Exclusions are matched by cookie name, and the same test is repeated for
                        // the value rows, so an excluded cookie drops both its name row and its
                        // value row for this rule.
                        if (!hasCookieExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.Name, out var cookieExclusionName))
                        {
                            batch.Add(new RuleInfo(rule, UserInputType.COOKIE_NAME, cookie.Name, cookie.Name));
                        }
                        else
                        {
                            Logger.Trace(() => $"OnRequestStart: Ignoring cookie names for {ruleId} on {uri} due to Input exclusion named '{cookieExclusionName}'");
                        }
                    }
                }

                // A cookie with an empty name but a non-empty value still gets a value row here,
                // since only the value is tested.
                foreach (var cookie in cookieHeader)
                {
                    if (!string.IsNullOrEmpty(cookie.Value))
                    {
                        if (!hasCookieExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.COOKIE, cookie.Name, out var cookieExclusionName))
                        {
                            batch.Add(new RuleInfo(rule, UserInputType.COOKIE_VALUE, cookie.Name, cookie.Value));
                        }
                        else
                        {
                            Logger.Trace(() => $"OnRequestStart: Ignoring cookie values for {ruleId} on {uri} due to Input exclusion named '{cookieExclusionName}'");
                        }
                    }
                }
            }

            // Finally, we evaluate headers.
            var headers = requestData?.Headers ?? Array.Empty<KeyValuePair<string, List<string>>>();

            // Headers loop the other way round, header then rule, so the safe-header test runs
            // once per header instead of once per rule. When requestData is null, headers is empty
            // and the body never runs.
            foreach (var header in headers)
            {
                var headerName = header.Key;
                // The value comes from GetHeaderValue rather than from the header's value list, so
                // the safe check and the batch rows both see that single string.
                var headerValue = requestData.GetHeaderValue(headerName);
                // Cookies were evaluated above, and headers the safe header list says aren't attack related are skipped.
                if (String.Compare("Cookie", headerName, StringComparison.OrdinalIgnoreCase) == 0
                    || _safeHeaderChecker.IsSafeHeaderValue(headerName, headerValue))
                {
                    // Cookie is matched case-insensitively, so a "cookie" header is not added a
                    // second time as a raw header row.
                    continue;
                }

                for (var i = 0; i < activeRuleIds.Count; i++)
                {
                    var rule = activeRuleIds[i];

                    // A null or empty header value produces no row for any rule.
                    var ruleId = rule.Id;
                    // Headers can be empty
                    if (headerValue != null)
                    {
                        // Skip empty header values
                        if (!string.IsNullOrEmpty(headerValue))
                        {
                            // Add the header to the evaluation batch once we can confirm it isn't excluded.
                            if (!hasHeaderExclusions || !_exclusionManager.IsInputExclusion(ExclusionMode.Protect, ruleId, uri, ExclusionInputType.HEADER, headerName, out var headerExclusionName))
                            {
                                // The header name is used as the row name and as the key for input
                                // exclusions.
                                batch.Add(new RuleInfo(rule, UserInputType.HEADER, headerName, headerValue));
                            }
                            else
                            {
                                Logger.Trace(() => $"OnRequestStart: Ignoring header for {ruleId} on {uri} due to Input exclusion named '{headerExclusionName}'");
                            }
                        }
                    }
                }
            }

            // The batch can be empty, for example with an empty URI, no cookies and only safe
            // headers, and it is still passed on.
            EvaluateBatch(protectInfo, batch);
        }

        /// <summary>
        /// Works in two steps: it first picks the name and value to log for the input type, then
        /// logs and, for matches, saves a UserInputDTM into the protect context with the
        /// evaluation's filters.
        /// </summary>
        private void ProcessResult(
            ProtectInfo protectInfo,
            UserInputType type,
            IInputTracingProtectRule rule,
            string name,
            string value,
            InputEvaluation eval)
        {
            string logName;
            string logValue;
            // Types not listed, such as BODY and XML_VALUE, reach the default branch and log both
            // name and value.
            switch (type)
            {
                case UserInputType.QUERYSTRING:
                case UserInputType.URI:
                    // These two input types are single valued, so only the value is logged
                    logName = string.Empty;
                    logValue = value;
                    break;
                // Here the value argument is ignored for logging and the name stands in for it.
                case UserInputType.MULTIPART_NAME:
                    // Multipart name is logged as both the name and the value.
                    logName = name;
                    logValue = name;
                    break;

                case UserInputType.COOKIE_NAME:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.HEADER:
                case UserInputType.PARAMETER_NAME:
                case UserInputType.PARAMETER_VALUE:
                case UserInputType.URL_PARAMETER:
                case UserInputType.SOCKET:
                case UserInputType.JSON_VALUE:
                case UserInputType.JSON_ARRAYED_VALUE:
                case UserInputType.MULTIPART_CONTENT_TYPE:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.MULTIPART_FIELD_NAME:
                default:
                    // These have a name and value.
                    logName = name;
                    logValue = value;
                    break;
            }

            switch (eval.Result)
            {
                case EvaluationResult.DONT_CARE:
                    // Body, JSON and XML inputs without a match are only logged when tracing.
                    var structuredInput = false;
                    switch (type)
                    {
                        case UserInputType.BODY:
                        case UserInputType.JSON_VALUE:
                        case UserInputType.XML_VALUE:
                        {
                            structuredInput = true;
                            break;
                        }
                    }

                    // Only BODY, JSON_VALUE and XML_VALUE are treated as structured; all other
                    // types log a no-match entry on every DONT_CARE result.
                    if (structuredInput)
                    {
                        if (_protectLogs.IsTraceEnabled)
                        {
                            _protectLogs.LogNoAttackSignatureMatch(rule.Id, type, logName, logValue, protectInfo);
                        }
                    }
                    else
                    {
                        _protectLogs.LogNoAttackSignatureMatch(rule.Id, type, logName, logValue, protectInfo);
                    }

                    break;

                // A confirmed match is logged, then saved with ConfirmedAttack set;
                // PARAMETER_VALUE inputs are also marked as NORMAL documents, which ToUserInput
                // does not do for them.
                case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
                    _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, type, logName, logValue, protectInfo);

                    var data = ToUserInput();
                    data.ConfirmedAttack = true;
                    switch (type)
                    {
                        case UserInputType.PARAMETER_VALUE:
                            data.DocumentType = UserInputDocumentType.NORMAL;
                            break;
                    }

                    // Save the input into the context for later; the context may be null.
                    protectInfo.ProtectContext?.SaveInput(rule.Id, data, eval.Filters);

                    break;
                // A potential match reuses the data variable declared in the case above but leaves
                // ConfirmedAttack unset, so SendIneffectiveConfirmedAttacks will not treat it as a
                // confirmed attack unless that flag is set elsewhere.
                case EvaluationResult.WORTH_WATCHING:
                    _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, type, logName, logValue, protectInfo);

                    data = ToUserInput();

                    // Save the input into the context for later; the context may be null.
                    protectInfo.ProtectContext?.SaveInput(rule.Id, data, eval.Filters);
                    break;
            }

            // Local function capturing value, type and name from the enclosing call; value is
            // trimmed, so it must not be null whenever a match is saved.
            UserInputDTM ToUserInput()
            {
                var input = new UserInputDTM
                {
                    Value = value.Trim(),
                    Type = type,
                };

                // Single valued inputs carry no name.
                if (type != UserInputType.QUERYSTRING && type != UserInputType.URI)
                {
                    // Matches the logging rule above: QUERYSTRING and URI inputs carry only a
                    // value.
                    input.Name = name;
                }

                // Only JSON_VALUE, XML_VALUE and BODY set a document type here; other types keep
                // whatever default the DTM has.
                switch (type)
                {
                    case UserInputType.JSON_VALUE:
                        input.DocumentType = UserInputDocumentType.JSON;
                        break;
                    case UserInputType.XML_VALUE:
                        input.DocumentType = UserInputDocumentType.XML;
                        break;
                    case UserInputType.BODY:
                        input.DocumentType = UserInputDocumentType.NORMAL;
                        break;
                }

                return input;
            }
        }

        /// <summary>
        /// Records a sample for each confirmed attack that was not effective, excluding the
        /// querystring, and then decides separately whether the querystring input is sent as
        /// ineffective.
        /// </summary>
        private void SendIneffectiveConfirmedAttacks(ProtectInfo protectInfo, IInputTracingProtectRule rule, IReadOnlyList<UserInputDTM> inputs)
        {
            // Did any parameter input carry an effective confirmed attack?
            var effectiveParameterAttack = false;

            // If several querystring inputs exist, the last one seen is the one considered after
            // the loop.
            UserInputDTM querystringInput = null;
            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input.Type == UserInputType.QUERYSTRING)
                {
                    querystringInput = input;
                }

                // Was this a confirmed attack that was not effective?  The querystring is handled after the loop.
                var ineffectiveProbeResult = input.ConfirmedAttack && !input.Effective && input.Type is not UserInputType.QUERYSTRING;

                bool parameterInput;
                switch (input.Type)
                {
                    case UserInputType.PARAMETER_NAME:
                    case UserInputType.PARAMETER_VALUE:
                        parameterInput = true;
                        break;

                    default:
                        parameterInput = false;
                        break;
                }

                // Accumulated over all inputs, so the querystring decision after the loop sees
                // every parameter input whatever its position in the list.
                effectiveParameterAttack |= parameterInput && input.ConfirmedAttack && input.Effective;

                if (ineffectiveProbeResult)
                {
                    // ineffectiveProbeResult already requires ConfirmedAttack, so this call
                    // returns Suspicious for "unsafe-file-upload" and Ineffective for every other
                    // rule.
                    var result = DetermineIneffectiveAttackResult(rule.Id, input.ConfirmedAttack);

                    // The sample timestamp is taken from the input's own Time rather than the
                    // current time.
                    var sample = new ProtectRuleSampleDTM()
                    {
                        Input = input,
                        Timestamp = new ProtectRuleSampleTimestamp(input.Time),
                    };

                    _sampleRecorder.RecordSample(protectInfo, rule.Id, sample, result, true);
                }
            }

            // Send out the querystring input as ineffective only if no parameter input carried an effective attack.
            if (querystringInput != null)
            {
                // Example: a querystring input plus a PARAMETER_VALUE that is confirmed and
                // effective sends nothing for the querystring; if that parameter is not effective,
                // the querystring is recorded as Ineffective.
                if (!effectiveParameterAttack)
                {
                    var sample = new ProtectRuleSampleDTM()
                    {
                        Input = querystringInput,
                        Timestamp = new ProtectRuleSampleTimestamp(querystringInput.Time),
                    };

                    // The querystring sample is always recorded as Ineffective, even for the
                    // "unsafe-file-upload" rule.
                    _sampleRecorder.RecordSample(protectInfo, rule.Id, sample, RuleAttackResult.Ineffective, true);
                }
            }
        }

        /// <summary>
        /// A non-confirmed input is Ineffective; a confirmed one is Suspicious only for the
        /// "unsafe-file-upload" rule id, which is compared exactly and case-sensitively.
        /// </summary>
        private RuleAttackResult DetermineIneffectiveAttackResult(string ruleId, bool inputConfirmedAttack)
        {
            if (!inputConfirmedAttack)
            {
                return RuleAttackResult.Ineffective;
            }

            if (ruleId == "unsafe-file-upload")
            {
                return RuleAttackResult.Suspicious;
            }

            return RuleAttackResult.Ineffective;
        }

        /// <summary>
        /// One row of the evaluation batch: the rule, the input type, the name (null for the URI)
        /// and the value to test.
        /// </summary>
        private record RuleInfo(IInputTracingProtectRule Rule, UserInputType Type, string Name, string Value);

        /// <summary>
        /// Pairs a rule and input type with the EvaluateInputBatchItem built for that row.
        /// </summary>
        private record BatchInfo(IInputTracingProtectRule Rule, UserInputType Type, EvaluateInputBatchItem BatchItem);
    }
}
