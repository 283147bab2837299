/*
 * Implements the SQL injection protect rule in two phases. When request inputs arrive,
 * EvaluateInput screens each value with a quick check, then scores it against signature patterns,
 * and returns an evaluation tagged with the V2 worth-watching filter. When a query is issued,
 * OnDatabaseQueryIssued takes this rule's inputs from the current request's protect context and
 * picks a scanner for the database dialect. It then reports each input that spans a token
 * boundary, throwing to block when the rule is in blocking mode. Configure sets Mode, and
 * ConfigureSearchers loads and then prunes the signature patterns.
 */
using System;
using System.Collections.Generic;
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

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqlInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        /// <summary>
        /// Cookie inputs need a total score of at least 4 to get a pattern evaluation. The same 4
        /// is the definite-attack threshold for every input type.
        /// </summary>
        private const int CookieMinimum = 4;

        public int DefiniteAttackThreshold => CookieMinimum;

        /// <summary>
        /// Scores of 2 or more give WORTH_WATCHING, unless the score reaches 4 together with a
        /// high-confidence signature.
        /// </summary>
        public int WorthWatchingThreshold => 2;

        public const string RuleId = "sql-injection";

        public string Id => RuleId;
        public ProtectionMode Mode { get; private set; }

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        /// <summary>
        /// A query containing this string is only logged at debug level; detection is unaffected.
        /// </summary>
        private readonly string _canary = "netspi";

        /// <summary>
        /// One shared evaluation, carrying only the V2 filter match, returned for flagged values
        /// whose pattern score falls below the thresholds.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation;
        private const string WorthWatchingV2Id = "SQLI-WORTH-WATCHING-V2";

        public SqlInjectionInputTracingProtectRule(IConfiguration config, IRequestContext requestContext,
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

            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);

            _worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            _worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id, 0);
        }

        /// <inheritdoc />
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.sql-injection.mode", Id, null, appSettings);
        }

        /// <inheritdoc />
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings);

            // Pruning follows Configure, so it acts on the patterns the evaluator was just
            // configured with.
            RemoveLegacyPatterns(searcherSettings);
        }

        /// <summary>
        /// Drops every Critical pattern of this rule and every Strong pattern except those whose ID
        /// starts with SQLI-FUNCTIONS; because &amp;&amp; binds tighter than ||, Strong
        /// SQLI-FUNCTIONS patterns are kept. When the settings hold no patterns for this rule,
        /// nothing is removed.
        /// </summary>
        private void RemoveLegacyPatterns(ProtectSearcherSettings searcherSettings)
        {
            if (!searcherSettings.Patterns.ContainsKey(RuleId))
            {
                return;
            }

            var patternsToKeep = new List<string>();

            foreach (PatternSearcher pattern in searcherSettings.Patterns[RuleId])
            {
                if (pattern.Score == ImpactScore.Critical || pattern.Score == ImpactScore.Strong && !pattern.Id.StartsWith("SQLI-FUNCTIONS"))
                {
                    continue;
                }

                patternsToKeep.Add(pattern.Id);
            }

            _evaluator.RemoveAllPatternsExcept(patternsToKeep);
        }

        /// <summary>
        /// Returns false for any input type not listed here, so such inputs are never evaluated by
        /// this rule.
        /// </summary>
        public bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.HTTP_PARAM:
                case UserInputType.COOKIE_NAME:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.HEADER_VALUE:
                case UserInputType.HTTP_BODY_JSON:
                case UserInputType.HTTP_BODY_MULTIPART:
                case UserInputType.HTTP_BODY_XML:
                case UserInputType.HTTP_BODY_WWWFORMURLENCODED:
                case UserInputType.HTTP_BODY_PLAIN:
                case UserInputType.HTTP_BODY_JSON_VALUE:
                case UserInputType.URI:
                case UserInputType.QUERYSTRING:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null, meaning the input is ignored, when the mode is OFF, the value is null, the
        /// value is a multipart body's own Content-Type, or the quick check does not flag it. Any
        /// value the quick check flags gets a non-null result: either the pattern evaluation plus
        /// the V2 filter, or the shared V2-only evaluation.
        /// </summary>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }
            if (value == null)
            {
                return null;
            }
            if (IsMultipartContentType(inputType, inputName, value)) // this would be later filtered out but is just a waste
            {
                return null;
            }

            if (WorthWatchingChecker.Evaluate(value, traits) != EvaluationResult.WORTH_WATCHING)
            {
                return null;
            }

            InputEvaluation newEvaluation = EvaluateUsingPatterns(value, inputType);
            if (newEvaluation != null)
            {
                if (newEvaluation.Result == EvaluationResult.WORTH_WATCHING || newEvaluation.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
                {
                    newEvaluation.AddFilterMatch(WorthWatchingV2Id, 0);
                    return newEvaluation;
                }
            }

            return _worthWatchingV2Evaluation;
        }

        /// <summary>
        /// The name comparison ignores case, while the value must begin with the exact lowercase
        /// prefix including its semicolon, as in multipart/form-data; boundary=x.
        /// </summary>
        private static bool IsMultipartContentType(UserInputType inputType, string inputName, string inputValue)
        {
            return UserInputType.HTTP_BODY_MULTIPART == inputType
                   && String.Compare("Content-Type", inputName, StringComparison.OrdinalIgnoreCase) == 0
                   && inputValue.StartsWith("multipart/form-data;", StringComparison.Ordinal);
        }


        /// <summary>
        /// Maps the total signature score to an evaluation. For example, score 5 with a
        /// high-confidence match gives MATCHED_ATTACK_SIGNATURE, score 5 without one or score 3
        /// gives WORTH_WATCHING, and score 1 gives null. A cookie scoring 2 or 3 returns null
        /// before these thresholds apply.
        /// </summary>
        private InputEvaluation EvaluateUsingPatterns(string value, UserInputType inputType)
        {
            int score;
            InputEvaluation evaluation = null;
            SignatureEvaluationResult result = _evaluator.Evaluate(value);
            if (result != null)
            {
                score = result.TotalScore;

                if (inputType == UserInputType.COOKIE_NAME || inputType == UserInputType.COOKIE_VALUE)
                {
                    if (score < CookieMinimum) // the threshold for cookies is different than other inputs
                    {
                        Logging.LogDebug(() => $"{inputType} ticket scored {score} but did not elevated requirement for cookies of {CookieMinimum}");
                        return null;
                    }
                }

                if (score >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
                {
                    evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    ProtectHelper.AddFiltersFromResult(evaluation, result);
                }
                else if (score >= WorthWatchingThreshold)
                {
                    evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    ProtectHelper.AddFiltersFromResult(evaluation, result);
                }
            }

            return evaluation;
        }

        /// <summary>
        /// Called when the database call is executed in the database driver
        /// In here we look for inputs that made it in with any of the vectors that we found, and we double-check to see if they crossed the delimiter boundary since that's what really counts.
        /// </summary>
        /// <param name="type">The type of the database</param>
        /// <param name="query">The query used, which can sometimes have additional commands depending on the driver.</param>
        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            if (!string.IsNullOrEmpty(_canary) && query.Contains(_canary))
            {
                Logging.LogDebug(() => $"SQL canary found. Query: {query}");
            }

            var context = _requestContext.Current;
            if (context?.ProtectContext != null)
            {
                // Inputs recorded for this rule earlier in the request; an empty list skips
                // scanning entirely.
                List<UserInputDTM> inputs = context.ProtectContext.GetInputs(Id);
                if (inputs.Count > 0)
                {
                    // Gets a new scanner for each query, because a scanner keeps the token
                    // boundaries of the first query it scans.
                    List<SQLInjectionDetailsDTM> injections = GetScanner(type).FindInjections(query, inputs);

                    if (injections.Count > 0)
                    {
                        List<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();
                        // A code exclusion that matches the current stack suppresses every report
                        // for this query, blocked or not.
                        if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
                            return;
                        bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
                        // In blocking mode only the first injection is reported before the
                        // exception propagates out of this call. Otherwise every injection is
                        // reported.
                        for (var i = 0; i < injections.Count; i++)
                        {
                            SQLInjectionDetailsDTM injection = injections[i];
                            ReportInjection(context, injection, stack, shouldBlock);
                            if (shouldBlock)
                            {
                                Logging.LogDebug(() => $"SQL injection detected in {type} query. Text: {query}. Start position: {injection.Start}.  End position {injection.End}");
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
                // Returns here, so the warning below is logged only when the request has no
                // protect context.
                return;
            }

            Logging.LogWarning("No RASP context found during query execution");
        }

        /// <summary>
        /// Serializes the injection to JSON and embeds it raw as the sample's Details, and uses the
        /// input's own time as the timestamp. The sample is then recorded as ATTACK_BLOCKED or
        /// ATTACK_FOUND according to shouldBlock.
        /// </summary>
        private void ReportInjection(RequestContext context, SQLInjectionDetailsDTM injection,
            List<ProtectionRuleSampleStackTraceElement> stack,
            bool shouldBlock)
        {
            var sample = new ProtectRuleSampleDTM
            {
                Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(injection)),
                Blocked = shouldBlock,
                Stack = stack,
                Input = injection.Input,
                Timestamp = new ProtectRuleSampleTimestamp(injection.Input.Time),
            };

            RuleAttackResult result = shouldBlock ? RuleAttackResult.ATTACK_BLOCKED : RuleAttackResult.ATTACK_FOUND;

            this._sampleRecorder.RecordSample(context, RuleId, sample, result, true);
        }

        /// <summary>
        /// Returns a new scanner on every call, since token boundaries are cached per instance.
        /// Unknown and any type not listed use the default scanner.
        /// </summary>
        private static AbstractSqlScanner GetScanner(DatabaseType type)
        {
            AbstractSqlScanner scanner;
            switch (type)
            {
                case DatabaseType.Mysql:
                    scanner = new MySqlScanner();
                    break;
                case DatabaseType.Postgres:
                    scanner = new PostgresScanner();
                    break;
                case DatabaseType.Sqlserver:
                    scanner = new SqlServerScanner();
                    break;
                case DatabaseType.Oracle:
                    scanner = new OracleScanner();
                    break;
                case DatabaseType.Sqlite:
                    scanner = new SqliteScanner();
                    break;
                case DatabaseType.DB2:
                    scanner = new DB2Scanner();
                    break;
                case DatabaseType.Unknown:
                default:
                    scanner = new DefaultSqlScanner();
                    break;
            }

            return scanner;
        }
    }
}
