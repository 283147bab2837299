/*
 * Detects SQL injection in two stages: request inputs are screened as they arrive, and then
 * database queries are checked for those inputs at the moment each query is issued. EvaluateInput
 * applies a cheap worth-watching check, while ProbeAnalysisEvaluation scores an input against the
 * signatures loaded through ConfigureSearchers. OnDatabaseQueryIssued takes the inputs kept for
 * this rule in the thread's protect context, finds them in the query text, and checks them either
 * with the agent library wrapper or with a scanner chosen by database type. Configure must run
 * first, because it sets Mode and picks which of those two analysis paths is used. Each injection
 * found is recorded as a sample, and in blocking mode the query is stopped by throwing
 * AttackBlockedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrario.AgentLib;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using Newtonsoft.Json.Linq;
using NLog;
using LanlaTra.Plugins.Rasp;
using DatabaseType = LanlaTra.Plugins.Rasp.DatabaseType;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    public class SqlInjectionInputTracingProtectRule: IInputTracingProtectRule, IConfigurableProtectRule, IProbeAnalysisProtectRule, ISqlInjectionInputTracingProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SqlInjectionInputTracingProtectRule");
        /// <summary>
        /// Any query that contains this exact substring (case-sensitive) is skipped by
        /// OnDatabaseQueryIssued before any inputs are looked up.
        /// </summary>
        private const string Canary = "netspi";
        private readonly DalteNo.Configurations.IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        /// <summary>
        /// Cookie names and values must reach this score before EvaluateUsingPatterns reports them
        /// at all. The same value is also the attack threshold for every input type.
        /// </summary>
        private const int CookieMinimum = 4;
        /// <summary>
        /// Built once in the constructor, this one instance is returned for every worth-watching
        /// result from EvaluateInput.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation;
        private const String WorthWatchingV2Id = "SQLI-WORTH-WATCHING-V2";

        public string Id => "sql-injection";
        public ProtectionMode Mode { get; private set; }
        /// <summary>
        /// Thresholds used by EvaluateUsingPatterns: a score of 4 or more combined with a
        /// high-confidence signature counts as an attack, and a score of 2 or more counts as worth
        /// watching.
        /// </summary>
        public int DefiniteAttackThreshold => CookieMinimum;
        public int WorthWatchingThreshold => 2;

        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        /// <summary>
        /// Set in Configure. It stays true only when the feature flag is on and the wrapper was
        /// created, and _protectAgentLib is read only while it is true.
        /// </summary>
        private bool _useAgentLib;
        private IProtectAgentLib _protectAgentLib;

        public SqlInjectionInputTracingProtectRule(DalteNo.Configurations.IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory,
            IProtectDataSanitizer protectDataSanitizer,
            IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            _worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            // The single filter match carries the V2 id with a score of 0.
            _worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id, 0);
            // Created last and given this rule instance, after the other fields have been
            // assigned.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
        }

        public void Configure()
        {
            // The mode is read from the rule's config key. While it is OFF, every evaluation and
            // query check returns early.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.sql-injection.mode", Id);

            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            if (_useAgentLib)
            {
                Logger.Trace("Sql Injection sink analysis configured to use AgentLib.");
                // If the wrapper cannot be created, the flag is cleared so that
                // OnDatabaseQueryIssued falls back to the per-database scanners.
                if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Warn("Failed to create AgentLib. Sql Injection sink analysis will use agent analysis.");
                    _useAgentLib = false;
                }
            }

        }

        /** ProtectRule **/
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // Loads the signature settings that EvaluateUsingPatterns scores against.
            _evaluator.Configure(searcherSettings, true);
        }

        /** IInputTracingProtectRule **/
        public bool AppliesToInputType(UserInputType inputType)
        {
            // Only the input types listed below are traced by this rule, and any other type
            // returns false.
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
        /// Arrival-time screening uses only SqliWorthWatchingChecker, not the signature evaluator.
        /// It returns null when the rule is OFF, when the value is null, or when the input is a
        /// multipart Content-Type header.
        /// </summary>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return null; // no need to check anything
            }

            if (value == null)
            {
                return null; // nothing to do
            }

            // A multipart Content-Type header would otherwise be screened like any other header
            // value, so it is skipped here.
            if (IsMultipartContentType(inputType, inputName, value))
            {
                //if multipart content, we do not want to check against signatures as actual traffic will be blocked.
                return null;
            }

            // The returned evaluation is either the shared V2 instance or null. Other checker
            // results are discarded.
            var worthWatchingResult = SqliWorthWatchingChecker.Evaluate(value, traits);
            if (worthWatchingResult == EvaluationResult.WORTH_WATCHING)
            {
                return _worthWatchingV2Evaluation;
            }

            return null;
        }

        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Returns null when the rule is OFF or the input has no value. Otherwise the value and
            // its type go to signature scoring.
            if (Mode == ProtectionMode.OFF || input.Value == null)
            {
                return null;
            }

            return EvaluateUsingPatterns(input.Value, input.Type);
        }

        /// <summary>
        /// Example: a HEADER named "content-type" with value "multipart/form-data; boundary=x"
        /// returns true. The value "Multipart/form-data; boundary=x" returns false, because the
        /// name match ignores case but the value prefix match is ordinal.
        /// </summary>
        private static bool IsMultipartContentType(UserInputType inputType, string inputName, string inputValue)
        {
            if (inputType == UserInputType.HEADER
                && string.Compare("Content-Type", inputName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return inputValue.StartsWith("multipart/form-data;", StringComparison.Ordinal);
            }

            return false;
        }

        /// <summary>
        /// Scores the value with the signature evaluator and maps the score to a result. Examples:
        /// a cookie value scoring 3 gives null, while a parameter scoring 3 gives WORTH_WATCHING. A
        /// score of 5 with a high-confidence signature gives MATCHED_ATTACK_SIGNATURE, a score of 5
        /// without one gives WORTH_WATCHING, and a score of 1 gives null.
        /// </summary>
        private InputEvaluation EvaluateUsingPatterns(string value, UserInputType inputType)
        {
            InputEvaluation inputEvaluationResult = null;
            var result = _evaluator.Evaluate(value, true);

            // A null result from the evaluator means nothing matched.
            if (result == null)
            {
                return null;
            }

            var score = result.TotalScore;

            // Cookie names and values must meet CookieMinimum. All other types go straight to the
            // threshold checks.
            switch (inputType)
            {
                case UserInputType.COOKIE_NAME:
                    if (score < CookieMinimum)
                    {
                        Logger.Debug(() => $"{inputType} ticket scored {score} but did not elevated requirement for cookies of {CookieMinimum}");
                        return null;
                    }

                    break;
                case UserInputType.COOKIE_VALUE:
                    if (score < CookieMinimum)
                    {
                        Logger.Debug(() => $"{inputType} ticket scored {score} but did not elevated requirement for cookies of {CookieMinimum}");
                        return null;
                    }

                    break;
                default:
                    break;
            }

            // A high score alone is not enough to count as an attack, since a high-confidence
            // signature must also have matched. Both branches copy the matched filters from the
            // evaluator result into the evaluation.
            if (score >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
            {
                inputEvaluationResult = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                ProtectHelper.AddFiltersFromResult(inputEvaluationResult, result);

            }
            else if (score >= WorthWatchingThreshold)
            {
                inputEvaluationResult = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                ProtectHelper.AddFiltersFromResult(inputEvaluationResult, result);
            }

            return inputEvaluationResult;
        }

        /// <summary>
        /// Runs for each query issued. In order, it checks the mode, an empty query, the canary,
        /// the protect context and the traced inputs, and only then looks for injections. An
        /// exclusion or monitor mode lets the query proceed, and blocking mode throws.
        /// </summary>
        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            // This trace line runs before the mode check, so it logs queries even while the rule
            // is OFF.
            Logger.Trace($"SqlInjectionRule: {query}. Sanitizer: {_protectDataSanitizer}");
            if (Mode == ProtectionMode.OFF)
            {
                return; // nothing to do
            }

            if (string.IsNullOrEmpty(query))
            {
                return; // nothing to do
            }

            if (!string.IsNullOrEmpty(Canary) && query.Contains(Canary))
            {
                Logger.Trace(() => $"SQL canary found. Query: {query}");
                return; // it's just the canary
            }

            var threadData = _threadDataContainer.ThreadData;
            // Without a protect context there are no traced inputs to compare against, so the
            // query is allowed through.
            if (threadData.ProtectContext == null)
            {
                Logger.Warn("No RASP context found during query execution.");
                return;
            }

            var inputs = threadData.ProtectContext?.GetInputs(Id);
            if (inputs == null || inputs.Count <= 0)
            {
                Logger.Trace(() => $"No SQL Injection inputs to look for during {type} query - {query}");
                return;
            }

            List<SqlInjectionDetailsDTM> injections = null;
            // Agent library path: each input is located in the query, and the library decides
            // whether it breaks out of its expected position.
            if (_useAgentLib)
            {
                var iter = inputs ?? Enumerable.Empty<UserInputDTM>();
                foreach (var input in iter)
                {
                    var inputValue = input.GetVector();
                    if (inputValue != null)
                    {
                        // Only the first case-insensitive occurrence is checked. For example,
                        // input "1 or 1=1" in "SELECT * FROM t WHERE id=1 OR 1=1" is found at
                        // index 26, and that index and the input length 8 are passed to the
                        // library.
                        var position = query.IndexOf(inputValue, StringComparison.OrdinalIgnoreCase);
                        if (position != -1)
                        {
                            var agentLibDb = ConvertInputType(type);
                            // A null result means the library found no injection at that position.
                            var result = _protectAgentLib.CheckQueryForSqlInjection(position, inputValue?.Length ?? 0, agentLibDb, query);
                            if (result == null)
                            {
                                Logger.Trace(() => $"No SQL injections found by AgentLib in {type} query - {query}");
                            }
                            else
                            {
                                Logger.Trace(() => $"SQL injection detected by AgentLib in {type} query. Text: {query}. Input: {inputValue}. Start position: {result.BoundaryOverrunIndex}. End position {result.EndIndex}");
                                // The library's indices are cast to int for the details object,
                                // which also keeps a reference to the matched input.
                                var injectionDetail = new SqlInjectionDetailsDTM(query)
                                {
                                    Start = (int)result.StartIndex,
                                    Input = input,
                                    End =(int)result.EndIndex,
                                    BoundaryOverrunIndex = (int)result.BoundaryOverrunIndex,
                                    InputBoundaryIndex = (int)result.InputBoundaryIndex
                                };

                                // The list is created lazily, so it stays null when no input
                                // matched.
                                if (injections == null)
                                {
                                    injections = new List<SqlInjectionDetailsDTM>();
                                }
                                injections.Add(injectionDetail);
                                // Marks the input as having actually reached a query as an
                                // injection.
                                input.Effective = true;
                            }
                        }
                    }
                }
            }
            else
            {
                // Scanner path: the scanner for the database type searches the query for all
                // inputs at once.
                injections = GetScanner(type).FindInjections(query, inputs);
                foreach (var injection in injections)
                {
                    Logger.Trace(() => $"SQL injection detected in {type} query. Text: {query}. Start position: {injection.Start}. End position { injection.End}");
                }
            }

            // Both paths arrive here, so null and empty lists are treated the same way.
            if (injections != null && injections.Count > 0)
            {
                // The stack trace is captured once and shared by the exclusion check and every
                // sample.
                var stack = _stackTraceProvider.GenerateProtectStackTrace();
                // An excluded rule neither records nor blocks, even when injections were found.
                if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
                {
                    return; // rule is excluded, nothing to do
                }

                var protectInfo = ProtectInfo.Create(threadData);
                var shouldBlock = ProtectHelper.IsInBlockingMode(this);
                // In blocking mode the throw comes after the first injection is reported, so any
                // later injections in the same query go unrecorded. In monitor mode every
                // injection is recorded.
                for (var i = 0; i < injections.Count; ++i)
                {
                    var injection = injections[i];
                    ReportInjection(protectInfo, injection, stack, shouldBlock);

                    if (shouldBlock)
                    {
                        throw new AttackBlockedException($"SQL injection detected");
                    }
                }
            }
            else
            {
                Logger.Trace(() => $"No injections found in {type} query - {query}");
            }
        }

        private void ReportInjection(ProtectInfo protectInfo, SqlInjectionDetailsDTM injection,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            // The details are sanitized and serialized to JSON, then wrapped in JRaw so the later
            // sample serialization embeds them as is. The timestamp uses the input's time, or the
            // current UTC time when there is no input.
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))), //needed to prevent double serialization
                Blocked = shouldBlock,
                Stack = stack,
                Input = injection.Input,
                Timestamp = new ProtectRuleSampleTimestamp(injection.Input?.Time ?? DateTime.UtcNow)
            };

            // Blocking mode records Blocked, and otherwise the attack is recorded as Exploited.
            var attackResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

            _sampleRecorder.RecordSample(protectInfo, Id, sample, attackResult, true);
        }

        /// <summary>
        /// A new scanner is created on each call. Mongodb, Unknown and any unlisted type all use
        /// DefaultSqlScanner.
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
                case DatabaseType.Mongodb:
                    return new DefaultSqlScanner();
                case DatabaseType.Unknown:
                    return new DefaultSqlScanner();
                default:
                    return new DefaultSqlScanner();
            }
        }

        /// <summary>
        /// Maps the plugin's database type to the agent library's enum, with Mongodb mapping to
        /// Unknown. Any value not listed throws ArgumentOutOfRangeException, which propagates out
        /// of OnDatabaseQueryIssued.
        /// </summary>
        private static Telrario.AgentLib.DatabaseType ConvertInputType(DatabaseType dbType)
        {
            Telrario.AgentLib.DatabaseType agentLibDb;
            switch (dbType)
            {
                case DatabaseType.DB2:
                    agentLibDb = Telrario.AgentLib.DatabaseType.DB2;
                    break;
                case DatabaseType.Unknown:
                    agentLibDb = Telrario.AgentLib.DatabaseType.Unknown;
                    break;
                case DatabaseType.Mysql:
                    agentLibDb = Telrario.AgentLib.DatabaseType.MySQL;
                    break;
                case DatabaseType.Sqlite:
                    agentLibDb = Telrario.AgentLib.DatabaseType.Sqlite;
                    break;
                case DatabaseType.Mongodb:
                    agentLibDb = Telrario.AgentLib.DatabaseType.Unknown;
                    break;
                case DatabaseType.Sqlserver:
                    agentLibDb = Telrario.AgentLib.DatabaseType.SqlServer;
                    break;
                case DatabaseType.Postgres:
                    agentLibDb = Telrario.AgentLib.DatabaseType.Postgres;
                    break;
                case DatabaseType.Oracle:
                    agentLibDb = Telrario.AgentLib.DatabaseType.Oracle;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dbType), $"Unexpected Input Type: { dbType }");
            }
            return agentLibDb;
        }
    }
}
