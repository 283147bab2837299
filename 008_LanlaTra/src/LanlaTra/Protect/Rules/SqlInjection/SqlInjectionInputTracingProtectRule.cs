/*
 * Implements the SQL injection protect rule in two stages. EvaluateInput screens each request
 * input with SqliWorthWatchingChecker and returns a shared worth-watching evaluation or null.
 * OnDatabaseQueryIssued later takes the inputs the current request's protect context holds under
 * this rule's id. It has a scanner chosen for the database type find those inputs inside the
 * issued query. It records one sample per injection and throws AttackBlockedException in blocking
 * mode. ProbeAnalysisEvaluation scores an input with the signature evaluator and records a sample
 * for definite attacks. Mode is set only by Configure, and each of these three entry points
 * returns early when it is NO_ACTION.
 */
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Probes;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.StackTraces;
using LanlaTra.Utilities.AhoCorasick;
using NLog;
using System;
using System.Collections.Generic;
using ILogger = NLog.ILogger;
using LogManager = NLog.LogManager;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqlInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule,
        IProbeAnalysisProtectRule
    {
        public const string RuleId = "sql-injection";
        public string Id { get { return RuleId; } }
        public ProtectionMode Mode { get; private set; }

        // canary
        private const string Canary = "netspi";

        /// <summary>
        /// Cookies need a higher signature score than other inputs: a cookie name or value scoring
        /// 2 or 3 is dropped in EvaluateUsingPatterns, where any other input would count as worth
        /// watching.
        /// </summary>
        private const int CookieMinimum = 4;
        /// <summary>
        /// A score at or above this counts as an attack only when a high-confidence signature also
        /// matched; otherwise it is treated as worth watching.
        /// </summary>
        public int DefiniteAttackThreshold { get { return 4; } }
        public int WorthWatchingThreshold { get { return 2; } }

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly Exclusions.IExclusionManager _exclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IRequestDataConverter _requestDataConverter;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        /// <summary>
        /// A single evaluation, built once in the constructor with the SQLI-WORTH-WATCHING-V2
        /// filter id, is returned for every worth-watching input, so all callers receive the same
        /// instance.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation;
        private const string WorthWatchingV2Id = "SQLI-WORTH-WATCHING-V2";

        private static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(SqlInjectionInputTracingProtectRule));

        public SqlInjectionInputTracingProtectRule(Common.Configurations.IConfiguration config, IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder, Exclusions.IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory,
            IRequestDataConverter requestDataConverter, IProtectDataSanitizer protectDataSanitizer)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _requestDataConverter = requestDataConverter;
            _protectDataSanitizer = protectDataSanitizer;
            // The signature evaluator is built for this rule; its searchers receive settings later
            // through ConfigureSearchers.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);

            _worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            _worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id);
        }

        public void Configure()
        {
            // Until this runs, Mode holds the enum's default value.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.sql-injection.mode", Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, true);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            // Only these input types are checked by this rule; any other type falls through to
            // false.
            switch (inputType)
            {
                case UserInputType.BODY:
                case UserInputType.COOKIE_NAME:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.HEADER:
                case UserInputType.PARAMETER_NAME:
                case UserInputType.PARAMETER_VALUE:
                case UserInputType.URI:
                case UserInputType.JSON_VALUE:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.MULTIPART_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    return true;
            }
            return false;
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.NO_ACTION)
            {
                return null;
            }

            //Where the value is null we shortcut
            if (value == null)
            {
                return null;
            }

            //Skip if it's a multipart content type
            if (IsMultipartContentType(inputType, inputName, value))
                return null;

            // A DONT_CARE result from the checker becomes null here.
            if (SqliWorthWatchingChecker.Evaluate(value, traits) == EvaluationResult.WORTH_WATCHING)
            {
                return _worthWatchingV2Evaluation;
            }
            return null;
        }

        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // An input without a value returns null before the signature evaluator is called.
            if (Mode == ProtectionMode.NO_ACTION || input.Value == null)
            {
                return null;
            }
            // The evaluation is null, worth watching or an attack; it is returned in every case,
            // but only an attack records a sample.
            var evaluation = EvaluateUsingPatterns(input.Value, input.Type);
            if (evaluation != null && evaluation.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                // The sample holds the request as masked by the converter for this input and
                // content type.
                request = _requestDataConverter.ApplyMasking(request, input, contentType);
                var protectRuleSample = new ProtectRuleSampleDTM()
                {
                    Request = request,
                    Details = null,
                    Blocked = false,
                    Stack = stack,
                    Input = input,
                    Timestamp = new ProtectRuleSampleTimestamp(input.Time)
                };
                // Probe samples carry no RequestData and are recorded as Ineffective, unlike
                // query-time samples, which are recorded as Blocked or Exploited.
                _sampleRecorder.RecordSample(null, RuleId, protectRuleSample, RuleAttackResult.Ineffective, true);
                return evaluation;
            }
            return evaluation;
        }

        /// <summary>
        /// Returns true only for a header named Content-Type, matched case-insensitively, whose
        /// value starts with "multipart/form-data;" case-sensitively and with the semicolon. For
        /// example, "multipart/form-data; boundary=x" is true, and "Multipart/form-data;
        /// boundary=x" is false.
        /// </summary>
        private static bool IsMultipartContentType(UserInputType inputType, string inputName, string inputValue)
        {
            switch (inputType)
            {
                case UserInputType.HEADER:
                    if (string.Compare("Content-Type", inputName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return inputValue.StartsWith("multipart/form-data;", StringComparison.Ordinal);
                    }
                    break;
            }
            return false;
        }

        private InputEvaluation EvaluateUsingPatterns(string value, UserInputType inputType)
        {
            InputEvaluation evaluation = null;
            // A null result returns null, with no score to test.
            SignatureEvaluationResult signatureResult = _evaluator.Evaluate(value, true);
            if (signatureResult == null)
            {
                return evaluation;
            }

            int score = signatureResult.TotalScore;
            // The cookie test runs first. For example, a cookie scoring 3 returns null, while a
            // parameter scoring 3 would be worth watching.
            if ((inputType == UserInputType.COOKIE_NAME || inputType == UserInputType.COOKIE_VALUE) && score < CookieMinimum)
            {
                Logger.Debug(() => $"{inputType} ticket scored {score} but did not elevated requirement for cookies of {CookieMinimum}");
                return null;
            }
            else if (score >= DefiniteAttackThreshold && signatureResult.MatchedHighConfidenceSignature)
            {
                // An attack needs both a score of 4 or more and a high-confidence signature. For
                // example, a score of 5 without one falls to the worth-watching branch.
                evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                ProtectHelper.AddFiltersFromResult(evaluation, signatureResult);
            }
            else if (score >= WorthWatchingThreshold)
            {
                evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                ProtectHelper.AddFiltersFromResult(evaluation, signatureResult);
            }
            // Scores below 2 leave evaluation null.
            return evaluation;
        }

        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            if (Mode == ProtectionMode.NO_ACTION)
            {
                //no need to do any of this in NO_ACTION mode
                return;
            }

            // A null or empty query is never scanned.
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            //Canary just for testing.
            if (!string.IsNullOrEmpty(Canary) && query.Contains(Canary))
            {
                Logger.Debug(() => "SQL canary found. Query: " + query);
            }

            Logger.Trace(() => $"SqlInjectionRule: {query}. Sanitizer: {_protectDataSanitizer}");

            // With no current request or no protect context, only a warning is logged and the
            // method returns normally.
            var requestData = _requestContext.Current;
            if (requestData?.ProtectContext != null)
            {
                var inputs = requestData.ProtectContext.GetInputs(Id);
                if (inputs.Count > 0)
                {
                    // A new scanner is created for each query, chosen by database type so its
                    // quote and escape rules follow that dialect.
                    List<SqlInjectionDetailsDTM> injections = GetScanner(type).FindInjections(query, inputs);

                    if (injections.Count > 0)
                    {
                        ProtectionRuleSampleStackTraceElement[] stack = null;

                        // A stack trace is generated only when protect code exclusions exist, so
                        // otherwise samples carry a null stack. A matching exclusion drops every
                        // injection found in this query without reporting any.
                        if (_exclusionManager.HasCodeExclusions(Exclusions.ExclusionMode.Protect))
                        {
                            stack = _stackTraceProvider.GenerateProtectStackTrace();
                            if (_exclusionManager.IsCodeExclusion(Exclusions.ExclusionMode.Protect, Id, stack))
                            {
                                return;
                            }
                        }

                        // Blocking is decided once for all injections in this query.
                        bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

                        for (int i = 0; i < injections.Count; i++)
                        {
                            SqlInjectionDetailsDTM injection = injections[i];

                            ReportInjection(requestData, injection, stack, shouldBlock);

                            // In blocking mode only the first injection is reported before the
                            // throw, so later entries in the list are never recorded.
                            if (shouldBlock)
                            {
                                Logger.Debug(() => $"SQL injection detected in {type} query. Text: {query}. Start position: {injection.Start}.  End position {injection.End}");
                                // The exception leaves the loop and propagates out of
                                // OnDatabaseQueryIssued to its caller.
                                throw new AttackBlockedException("SQL injection detected");
                            }
                        }
                    }
                    else
                    {
                        Logger.Trace(() => $"No injections found in {type} query - {query}");
                    }
                }
                else
                {
                    Logger.Trace(() => $"No SQL Injection inputs to look for during {type} query - {query}");
                }
            }
            else
            {
                Logger.Warn("No RASP context found during query execution.");
            }
        }

        private void ReportInjection(RequestData data, SqlInjectionDetailsDTM injection, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            // The sanitized injection details are serialized to JSON and wrapped in JRaw, so they
            // are written as raw JSON rather than as an encoded string.
            var protectRuleSample = new ProtectRuleSampleDTM()
            {
                Details = new Newtonsoft.Json.Linq.JRaw(Common.Serialization.JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = injection.Input,
                Timestamp = new ProtectRuleSampleTimestamp(injection.Input.Time)
            };
            // An injection found in the query is Blocked when blocking, else Exploited.
            RuleAttackResult ruleAttackResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

            // Unlike probe samples, these samples carry the request data.
            _sampleRecorder.RecordSample(data, RuleId, protectRuleSample, ruleAttackResult, analyzePayload: true);
        }

        /// <summary>
        /// DatabaseType.Unknown and any type not listed use DefaultSqlScanner.
        /// </summary>
        private static AbstractSqlScanner GetScanner(DatabaseType type)
        {
            switch (type)
            {
                case DatabaseType.Mysql:
                    return new MySqlScanner();
                case DatabaseType.Postgres:
                    return new PostgresScanner();
                case DatabaseType.Sqlserver:
                    return new SqlServerScanner();
                case DatabaseType.Oracle:
                    return new OracleScanner();
                case DatabaseType.Sqlite:
                    return new SqliteScanner();
                case DatabaseType.DB2:
                    return new DB2Scanner();
                case DatabaseType.Unknown:
                default:
                    return new DefaultSqlScanner();
            }
        }
    }
}
