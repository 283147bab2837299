/*
 * The rule checks request inputs for SQL injection in two stages and then matches database queries
 * against them. EvaluateInput drops inputs when the mode is OFF, null values, multipart
 * Content-Type headers and anything WorthWatchingChecker does not flag, then scores the rest
 * against signatures. Later, OnDatabaseQueryIssued reads the inputs the request's protect context
 * holds under this rule's id. It scans each query with a scanner for the database's dialect,
 * applies code exclusions, records one sample per finding, and throws in blocking mode. Mode
 * starts OFF, so Configure must run before the rule does anything.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Evaluates user input against SQL injection signatures and checks issued database queries for injected user input.
    /// </summary>
    public class SqlInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        public const string RuleId = "sql-injection";
        /// <summary>
        /// Cookies need a score of at least 4 before any result is produced. For example, a cookie
        /// scoring 3 returns null, while a parameter with the same score becomes WORTH_WATCHING.
        /// </summary>
        private const int CookieAttackThreshold = 4;
        /// <summary>
        /// Trace name added with a score of 0 to every non-null result that EvaluateInput returns.
        /// </summary>
        private const string WorthWatchingDeserializedEvilCookieTrace = "SQLI-WORTH-WATCHING-V2";

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly SignatureEvaluator _signatureEvaluator;
        /// <summary>
        /// Queries containing this key are only logged at debug level; they are still scanned like
        /// any other query.
        /// </summary>
        private readonly string _databaseAbstractionLayerSampleKey;
        /// <summary>
        /// The same instance is returned for every input that the checker flags but the signatures
        /// do not, so all callers share it and its filter list.
        /// </summary>
        private readonly InputEvaluation _worthWatching;

        public string Id => RuleId;
        public ProtectionMode Mode { get; private set; }

        public SqlInjectionInputTracingProtectRule(
            IConfiguration config,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _signatureEvaluator = SignatureEvaluatorFactory.CreateForRule(
                rule: this,
                config: config,
                featuresEvaluator: featuresEvaluator,
                regexFactory: regexFactory);
            _databaseAbstractionLayerSampleKey = "netspi";
            // Stays OFF until Configure reads a mode, so both entry points return without work
            // before then.
            Mode = ProtectionMode.OFF;
            _worthWatching = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            _worthWatching.AddFilterMatch(WorthWatchingDeserializedEvilCookieTrace, 0);
        }

        /// <summary>
        /// Different thresholds can be set for how much evidence needs to be seen at a given input before an attack is reported.
        /// </summary>
        public int DefiniteAttackThreshold => 4;

        /// <summary>
        /// Different thresholds can be set for how much evidence needs to be seen at a given input before "worth watching" is reported.
        /// </summary>
        public int WorthWatchingThreshold => 2;

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // The mode is read from the rule's configuration key, and this rule's id is passed
            // along with it.
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.sql-injection.mode", Id, null, appSettings);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _signatureEvaluator.Configure(searcherSettings);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            // Inputs of any type not listed here are not passed to this rule.
            return inputType == UserInputType.BODY
                || inputType == UserInputType.COOKIE_NAME
                || inputType == UserInputType.COOKIE_VALUE
                || inputType == UserInputType.HEADER
                || inputType == UserInputType.PARAMETER_NAME
                || inputType == UserInputType.PARAMETER_VALUE
                || inputType == UserInputType.URI
                || inputType == UserInputType.JSON_VALUE
                || inputType == UserInputType.MULTIPART_VALUE
                || inputType == UserInputType.MULTIPART_NAME
                || inputType == UserInputType.XML_VALUE
                || inputType == UserInputType.DWR_VALUE;
        }

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // The null check must come before IsSpecialContentType, which calls StartsWith on the
            // value and would throw on null.
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }
            else if (value == null)
            {
                return null;
            }
            else if (IsSpecialContentType(inputType, inputName, value))
            {
                return null;
            }
            else if (WorthWatchingChecker.Evaluate(value, traits) != EvaluationResult.WORTH_WATCHING)
            {
                return null;
            }

            // EvaluateAgainstSignatures returns only null, WORTH_WATCHING or
            // MATCHED_ATTACK_SIGNATURE, so this test passes for any non-null result.
            InputEvaluation inputEval = EvaluateAgainstSignatures(value, inputType);
            if (inputEval != null && (inputEval.Result == EvaluationResult.WORTH_WATCHING
                || inputEval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE))
            {
                inputEval.AddFilterMatch(WorthWatchingDeserializedEvilCookieTrace, 0);
                return inputEval;
            }

            // Reached when signatures return null, for example a score below 2 or a cookie below
            // 4. The input is still reported as worth watching because the checker flagged it.
            return _worthWatching;
        }

        private static bool IsSpecialContentType(UserInputType inputType, string name, string value)
        {
            // The header name is compared ignoring case, but the "multipart/form-data;" prefix
            // must match exactly in case.
            return inputType == UserInputType.HEADER
                && string.Compare("Content-Type", name, StringComparison.OrdinalIgnoreCase) == 0
                && value.StartsWith("multipart/form-data;", StringComparison.Ordinal);
        }

        private InputEvaluation EvaluateAgainstSignatures(string value, UserInputType type)
        {
            SignatureEvaluationResult signatureResult = _signatureEvaluator.Evaluate(value);
            InputEvaluation inputEval = null;

            if (signatureResult != null)
            {
                // Cookie inputs are tested against their higher bar first; every other input type
                // goes straight to the shared thresholds.
                int score = signatureResult.TotalScore;

                if (type == UserInputType.COOKIE_VALUE || type == UserInputType.COOKIE_NAME)
                {
                    if (score < CookieAttackThreshold)
                    {
                        Logging.LogDebug(() => $"{type} ticket scored {score} but did not elevated requirement for cookies of {CookieAttackThreshold}");
                        return null;
                    }
                }

                // An attack needs both a score of at least 4 and a high-confidence signature. For
                // example, a score of 5 without a high-confidence signature falls through and
                // becomes WORTH_WATCHING.
                if (score >= DefiniteAttackThreshold && signatureResult.MatchedHighConfidenceSignature)
                {
                    inputEval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    ProtectHelper.AddFiltersFromResult(inputEval, signatureResult);
                }
                else if (score >= WorthWatchingThreshold)
                {
                    inputEval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    ProtectHelper.AddFiltersFromResult(inputEval, signatureResult);
                }
            }

            // Null when there was no signature result or the score was below 2.
            return inputEval;
        }

        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            // The do/while(false) runs once, so each break acts as an early return from the
            // method.
            do
            {
                if (Mode == ProtectionMode.OFF)
                {
                    break;
                }
                else if (string.IsNullOrEmpty(query))
                {
                    break;
                }
                else if (!string.IsNullOrEmpty(_databaseAbstractionLayerSampleKey) && query.Contains(_databaseAbstractionLayerSampleKey))
                {
                    Logging.LogDebug(() => "SQL canary found. Query: " + query);
                }

                var requestContext = _requestContext.Current;
                if (requestContext != null && requestContext.ProtectContext != null)
                {
                    // Only inputs stored for this rule's id are searched for inside the query.
                    List<UserInputDTM> inputs = requestContext.ProtectContext.GetInputs(Id);
                    if (inputs.Count > 0)
                    {
                        // A new scanner is built for each query, chosen by the database dialect.
                        List<SQLInjectionDetailsDTM> sqlInjections = GetScanner(type).FindInjections(query, inputs);
                        if (sqlInjections.Count > 0)
                        {
                            // The stack trace is built once and shared by the exclusion check and
                            // every sample recorded for this query.
                            List<ProtectionRuleSampleStackTraceElement> stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
                            // See if exclusion manager wants to exclude us
                            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stackTrace))
                            {
                                break;
                            }

                            // Blocking mode is read once so that all findings in this query are
                            // treated the same way.
                            bool inBlockingMode = ProtectHelper.IsInBlockingMode(this);
                            for (int i = 0; i < sqlInjections.Count; i++)
                            {
                                var sqlInjectionDetails = sqlInjections[i];

                                // The sample is recorded before any throw, so a blocked query
                                // still produces its report.
                                ReportSample(requestContext, sqlInjectionDetails, stackTrace, inBlockingMode);

                                // In blocking mode only the first finding is recorded before the
                                // exception stops the loop; otherwise every finding is recorded.
                                if (inBlockingMode)
                                {
                                    Logging.LogDebug(() => $"SQL injection detected in {type.ToString()} query. Text: {query}. Start position: {sqlInjectionDetails.Start}.  End position {sqlInjectionDetails.End}");
                                    throw new AttackBlockedException("SQL injection detected");
                                }
                            }
                        }
                        else
                        {
                            Logging.LogVerbose(() => $"No injections found in {type} query - {query}");
                        }
                    }
                    else
                    {
                        Logging.LogVerbose(() => $"No SQL Injection inputs to look for during {type} query - {query}");
                    }
                }
                else
                {
                    // Without a request or protect context there are no inputs to compare, so the
                    // query goes unchecked.
                    Logging.LogWarning("No RASP context found during query execution");
                }

                break;
            } while (false);
        }

        private void ReportSample(
            RequestContext requestContext,
            SQLInjectionDetailsDTM details,
            List<ProtectionRuleSampleStackTraceElement> stackTrace,
            bool blocked)
        {
            // The details are serialized into raw JSON, and the sample takes its timestamp from
            // the time of the matched input.
            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(details)),
                Input = details.Input,
                Stack = stackTrace,
                Timestamp = new ProtectRuleSampleTimestamp(details.Input.Time),
                Blocked = blocked
            };

            // The result is BLOCKED or EXPLOITED, matching the flag stored in the sample.
            RuleAttackResult result = blocked ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
            // limitEnforced is true, so the recorder applies its sample limit to these reports.
            _sampleRecorder.RecordSample(requestContext, RuleId, sample, result, limitEnforced: true);
        }
        private static AbstractSqlScanner GetScanner(DatabaseType databaseType)
        {
            switch (databaseType)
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
                // Unknown and any unlisted database type fall back to the default scanner.
                default:
                    return new DefaultSqlScanner();
            }
        }
    }
}
