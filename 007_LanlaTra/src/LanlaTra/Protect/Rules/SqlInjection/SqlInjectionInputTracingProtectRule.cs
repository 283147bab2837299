/*
 * Detects SQL injection at two points in a request. While inputs are being analyzed, EvaluateInput
 * runs a cheap keyword and character check, and ProbeAnalysisEvaluation scores values against
 * configured signatures and records a masked sample when they match. When the application issues a
 * database query, OnDatabaseQueryIssued takes the inputs held in the current request's protect
 * context under this rule's Id. It scans the query with a scanner for that database type, reports
 * each injection it finds, and throws to stop the query in blocking mode. Configure sets Mode, and
 * each entry point returns early when Mode is OFF.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Probes;
using LanlaTra.Protect.Rules.Evaluators;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Interference rule to block SqlInjection attacks.  Logs all queries
    /// when enabled in protect mode
    /// </summary>
    public class SqlInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IProbeAnalysisProtectRule
    {
        /// <summary>
        /// A single logger is shared by all instances; it is used for canary, trace and blocking
        /// messages.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("SqlInjectionInputTracingProtectRule");

        /// <summary>
        /// Used as the rule Id, as part of the configuration key for the mode, as the rule key when
        /// recording samples, and as the key for reading inputs from the protect context.
        /// </summary>
        public const string RuleId = "sql-injection";

        // Canary used for testing / agent verification
        private const string Canary = "netspi";

        public string Id
        {
            get
            {
                return RuleId;
            }
        }

        /// <summary>
        /// Set only by Configure; while it is OFF, EvaluateInput, ProbeAnalysisEvaluation and
        /// OnDatabaseQueryIssued do nothing.
        /// </summary>
        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// Threshold value indicating input (i.e. score) is suspicious
        /// </summary>
        public int DefiniteAttackThreshold => 4;

        /// <summary>
        /// Threshold value indicating input (i.e. score) is worth watching
        /// </summary>
        public int WorthWatchingThreshold => 2;

        /// <summary>
        /// Minimum required to trigger SQL Injection rule for Cookie input
        /// </summary>
        private const int CookieMinimum = 4;

        /// <summary>
        /// Constant used to find previously matched hits for the worth watching rule
        /// </summary>
        private const string WorthWatchingV2Id = "SQLI-WORTH-WATCHING-V2";

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IRequestDataConverter _requestDataConverter;
        /// <summary>
        /// One shared instance is returned for every worth-watching input, so any caller that
        /// changes it changes it for all later inputs.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        public SqlInjectionInputTracingProtectRule(
            IConfiguration config,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory,
            IRequestDataConverter requestDataConverter,
            IProtectDataSanitizer protectDataSanitizer
            )
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _requestDataConverter = requestDataConverter;
            _protectDataSanitizer = protectDataSanitizer;

            // The evaluator is built from this rule, so it can read the rule's thresholds;
            // ConfigureSearchers later supplies its searcher settings.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            // The filter match is added once here, under the V2 id with value 0, so every later
            // return of the shared evaluation carries it.
            _worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id, 0);
        }

        /// <summary>
        /// Reads the mode from the key "protect.rules.sql-injection.mode" built from RuleId.
        /// </summary>
        public void Configure()
        {
            // Check configured rule protection mode
            Mode = _ruleModeEvaluator.GetMode("protect.rules." + RuleId +".mode", Id);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, true);
        }
        /// <summary>
        /// Any input type not listed here returns false.
        /// </summary>
        public bool AppliesToInputType(UserInputType inputType)
        {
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
                default:
                    return false;
            }
        }

        /// <summary>
        /// This is only a fast first pass; the signature evaluator is not used here. The result is
        /// null when the mode is OFF, the value is null, the value is a multipart Content-Type
        /// header, or the checker finds nothing.
        /// </summary>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF) return null;

            if (value == null) return null;

            // A multipart Content-Type value has ';' and a "boundary=" parameter, often with
            // dashes, which the checker would count as suspicious characters or comment markers.
            if (IsMultipartContentType(inputType, inputName, value)) return null;

            if (SqliWorthWatchingChecker.Evaluate(value, traits) == EvaluationResult.WORTH_WATCHING)
            {
                return _worthWatchingV2Evaluation;
            }

            return null;
        }

        /// <summary>
        /// Scores the value against signatures. Results that are null or only worth watching are
        /// returned without side effects. A matched signature is also recorded as a sample that is
        /// not blocked and is marked Ineffective, with no request data object passed.
        /// </summary>
        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF) return null;

            // Ensure value is valid
            if (input.Value == null) return null;

            // Use heuristic method to verify input matches signatures
            var evaluation = EvaluateUsingPatterns(input.Value, input.Type);

            if (evaluation == null || evaluation.Result != EvaluationResult.MATCHED_ATTACK_SIGNATURE)
            {
                return evaluation;
            }

            // When we find a match, we mask the request and record a sample for reporting to teamserver
            request = _requestDataConverter.ApplyMasking(request, input, contentType);

            var sample = new ProtectRuleSampleDTM
            {
                Request = request,
                Details = null,
                Blocked = false,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            _sampleRecorder.RecordSample(null, RuleId, sample, RuleAttackResult.Ineffective, true);

            // Return evaluation for assessing results of this analysis
            return evaluation;
        }

        /// <summary>
        /// The header name is compared case-insensitively, but the value prefix is compared
        /// ordinally and must include the semicolon. "content-type" with "multipart/form-data;
        /// boundary=x" returns true; a value of "Multipart/form-data;" returns false.
        /// </summary>
        private static bool IsMultipartContentType(UserInputType inputType, string inputName, string inputValue)
        {
            return inputType == UserInputType.HEADER
                && string.Compare("Content-Type", inputName, StringComparison.OrdinalIgnoreCase) == 0
                && inputValue.StartsWith("multipart/form-data;", StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps the evaluator's total score to tiers. A score of 5 with a high-confidence signature
        /// gives MATCHED_ATTACK_SIGNATURE. A score of 5 without one, or a score of 2 or 3, gives
        /// WORTH_WATCHING. A score below 2 gives null, and so does a cookie scoring 3, even though
        /// 3 passes the general threshold.
        /// </summary>
        private InputEvaluation EvaluateUsingPatterns(string value, UserInputType inputType)
        {
            InputEvaluation evaluation;

            var result = _evaluator.Evaluate(value, true);

            if (result == null) return null;

            var score = result.TotalScore;

            // Cookie requirements
            switch (inputType)
            {
                // Cookie names and values must reach CookieMinimum (4) before either tier is
                // considered.
                case UserInputType.COOKIE_VALUE:
                case UserInputType.COOKIE_NAME:
                    if (score < CookieMinimum)
                    {
                        Logger.Debug(() => $"{inputType} ticket scored {score} but did not elevated requirement for cookies of {CookieMinimum}");
                        return null;
                    }
                    break;
            }

            // Check for definite result threshold
            if (result.MatchedHighConfidenceSignature && score >= DefiniteAttackThreshold)
            {
                // Both conditions are required: a high-confidence signature and a score of at
                // least 4.
                evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                // Copies the result's matched filters onto the evaluation.
                ProtectHelper.AddFiltersFromResult(evaluation, result);
                return evaluation;
            }

            // Check for worth watching threshold
            if (score >= WorthWatchingThreshold)
            {
                evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                ProtectHelper.AddFiltersFromResult(evaluation, result);
                return evaluation;
            }

            return null;
        }

        /// <summary>
        /// Does nothing if the mode is OFF or the query is null or empty. Otherwise it looks up
        /// this rule's inputs in the current request's protect context, scans the query for them,
        /// and reports or blocks what it finds. It returns silently when a code exclusion matches
        /// the call stack.
        /// </summary>
        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            if (Mode == ProtectionMode.OFF) return;

            if (string.IsNullOrEmpty(query)) return;

            // Canary is a non-empty constant, so only the Contains test decides whether the debug
            // line is written.
            if (!string.IsNullOrEmpty(Canary))
            {
                // If input contains "canary" search term
                // log it so we know the agent is working
                if (query.Contains(Canary))
                {
                    Logger.Debug(() => "SQL canary found. Query: " + query);
                }
            }

            var data = _requestContext.Current;

            // With no current request or no protect context, it only logs a warning and the query
            // goes ahead.
            if (data?.ProtectContext != null)
            {
                var inputs = data.ProtectContext.GetInputs(Id);

                if (inputs.Count > 0)
                {
                    // A new scanner is created for each query and chosen by database dialect, so
                    // quoting and escaping follow that database's rules.
                    var scanner = GetScanner(type);
                    var injections = scanner.FindInjections(query, inputs);

                    if (injections.Count > 0)
                    {
                        IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = null;

                        // A stack trace is built only when code exclusions exist. Otherwise the
                        // stack stays null in every reported sample. An excluded stack returns
                        // before any injection is reported.
                        if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
                        {
                            stack = _stackTraceProvider.GenerateProtectStackTrace();
                            if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
                            {
                                return;
                            }
                        }

                        // The blocking decision is made once for the whole query.
                        var shouldBlock = ProtectHelper.IsInBlockingMode(this);
                        // In blocking mode only the first injection is reported before the throw
                        // ends the loop. Otherwise every injection is reported and the query
                        // proceeds.
                        for (var i = 0; i < injections.Count; i++)
                        {
                            var injection = injections[i];
                            Logger.Trace(() =>
                                $"SqlInjectionRule: {query}. Sanitizer: {_protectDataSanitizer}");
                            ReportInjection(data, injection, stack, shouldBlock);

                            if (!shouldBlock) continue;

                            Logger.Debug(() =>
                                $"SQL injection detected in {type} query. Text: {query}. Start position: {injection.Start}.  End position {injection.End}");

                            // The exception leaves the query hook and reaches the code that issued
                            // the query.
                            throw new AttackBlockedException("SQL injection detected");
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
                Logger.Warn($"No RASP context found during query execution.");
            }
        }

        /// <summary>
        /// Sanitizes the injection details and serializes them into raw JSON for the sample. The
        /// timestamp comes from the input's own time, and the current request data is passed to the
        /// recorder.
        /// </summary>
        private void ReportInjection(RequestData data, SqlInjectionDetailsDTM injection, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            var sanitized = _protectDataSanitizer.SanitizeDetails(injection);
            var reportedInjection = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(sanitized)),
                Blocked = shouldBlock,
                Stack = stack,
                Input = injection.Input,
                Timestamp = new ProtectRuleSampleTimestamp(injection.Input.Time)
            };

            // When not blocking, the attack is recorded as Exploited; it still reached the database.
            var result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

            _sampleRecorder.RecordSample(data, RuleId, reportedInjection, result, true);
        }

        /// <summary>
        /// Returns a new scanner on each call; Unknown and any unlisted type use DefaultSqlScanner.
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
