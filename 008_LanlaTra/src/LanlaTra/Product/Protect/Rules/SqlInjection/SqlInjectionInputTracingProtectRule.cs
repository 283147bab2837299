/*
 * Detects SQL injection in two stages: request inputs are judged as they arrive, and each database
 * query is later checked against the inputs saved for this rule. EvaluateInput uses a lightweight
 * worth-watching check, while ProbeAnalysisEvaluation scores inputs against signature patterns and
 * asks for a higher score from cookies. OnDatabaseQueryIssued reads the saved inputs from the
 * thread's protect context and finds where they land in the query, either through AgentLib or a
 * scanner for the database type. It then records a sample for each injection found and throws to
 * block when the mode calls for it. Configure must run first, since it sets Mode and decides
 * whether AgentLib is used.
 */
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
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    public class SqlInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IProbeAnalysisProtectRule, ISqlInjectionInputTracingProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SqlInjectionInputTracingProtectRule");

        /// <summary>
        /// A query containing this text is skipped unless some input also carries it. The query
        /// match is case-sensitive, but the input match in InputsContainCanary ignores case.
        /// </summary>
        private const string Canary = "netspi";

        /// <summary>
        /// Cookie names and values need at least this signature score before any evaluation is
        /// returned, which is stricter than the worth-watching threshold of 2.
        /// </summary>
        private const int CookieMinimum = 4;

        private const string WorthWatchingV2Id = "SQLI-WORTH-WATCHING-V2";

        private readonly IConfiguration _config;

        private readonly IThreadDataContainer _threadDataContainer;

        private readonly IProtectSampleRecorder _sampleRecorder;

        private readonly IRuleExclusionManager _ruleExclusionManager;

        private readonly SignatureEvaluator _evaluator;

        private readonly IStackTraceProvider _stackTraceProvider;

        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        private readonly IProtectDataSanitizer _protectDataSanitizer;

        /// <summary>
        /// Built once in the constructor and handed back as the same instance for every
        /// worth-watching input, so every caller shares it.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        /// <summary>
        /// Assigned by the factory in Configure. It is only called while _useAgentLib is true, and
        /// that flag stays true only when creation succeeded.
        /// </summary>
        private IProtectAgentLib _protectAgentLib;
        private bool _useAgentLib;

        public string Id => "sql-injection";

        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// A score at or above this counts as a definite attack only when a high-confidence
        /// signature also matched.
        /// </summary>
        public int DefiniteAttackThreshold => 4;

        public int WorthWatchingThreshold => 2;

        public SqlInjectionInputTracingProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory, IProtectDataSanitizer protectDataSanitizer, IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            // The evaluator is created for this rule here, but it only receives its searcher
            // settings later, through ConfigureSearchers.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            // The single filter on the shared worth-watching evaluation carries a score of 0.
            _worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id, 0);
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
        }

        /// <summary>
        /// Reads the mode from the key "protect.rules.sql-injection.mode", built from Id. AgentLib
        /// is used only when the feature flag is set and the factory manages to create an instance.
        /// </summary>
        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode($"protect.rules.{Id}.mode", Id);
            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");

            if (_useAgentLib)
            {
                if (_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Trace("Sql Injection sink analysis configured to use AgentLib.");
                }
                else
                {
                    Logger.Warn("Failed to create AgentLib. Sql Injection sink analysis will use agent analysis.");
                    // Clearing the flag makes OnDatabaseQueryIssued use the per-database scanners
                    // instead of the instance TryCreate failed to produce.
                    _useAgentLib = false;
                }
            }
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, true);
        }

        /// <summary>
        /// Returns true only for the body, cookie, header, parameter, URI, JSON, multipart, XML and
        /// DWR types listed below; every other type returns false.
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
        /// Returns null when the mode is OFF, when the value is null, or when the input is a
        /// multipart Content-Type header. Otherwise it returns the shared worth-watching evaluation
        /// only if the checker says so. No signature scoring happens on this path.
        /// </summary>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF ||
                value == null ||
                IsMultipartContentType(inputType, inputName, value))
            {
                return null;
            }

            if (SqliWorthWatchingChecker.Evaluate(value, traits) == EvaluationResult.WORTH_WATCHING)
            { 
                return _worthWatchingV2Evaluation;
            }

            return null;
        }

        /// <summary>
        /// Unlike EvaluateInput, this path runs the full signature scoring on the input value and
        /// passes along the input type, so the cookie minimum can apply.
        /// </summary>
        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF ||
                input.Value == null)
            {
                return null;
            }
            return EvaluateUsingPatterns(input.Value, input.Type);
        }

        /// <summary>
        /// For example, a header named "content-type" with the value "multipart/form-data;
        /// boundary=x" returns true. The name match ignores case, but the value prefix is matched
        /// exactly, including the semicolon.
        /// </summary>
        private static bool IsMultipartContentType(UserInputType inputType, string inputName, string inputValue)
        {
            if (inputType == UserInputType.HEADER &&
                string.Compare("Content-Type", inputName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return inputValue.StartsWith("multipart/form-data;", StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Worked examples: a parameter value scoring 5 with a high-confidence match gives
        /// MATCHED_ATTACK_SIGNATURE. The same score without that match gives WORTH_WATCHING, and so
        /// does a score of 2 or 3. A score of 1 gives null. A cookie scoring 3 gives null, because
        /// the cookie minimum of 4 applies first.
        /// </summary>
        private InputEvaluation EvaluateUsingPatterns(string value, UserInputType inputType)
        {
            InputEvaluation evaluation = null;
            var result = _evaluator.Evaluate(value, true);

            // A null result means no signature matched, so the evaluation stays null.
            if (result == null)
            {
                return evaluation;
            }

            var score = result.TotalScore;

            switch (inputType)
            {
                case UserInputType.COOKIE_VALUE:
                case UserInputType.COOKIE_NAME:
                    if (score < CookieMinimum)
                    {
                        Logger.Debug(() => $"{inputType} ticket scored {score} but did not elevated requirement for cookies of {CookieMinimum}");
                        return null;
                    }

                    break;
                default:
                    break;
            }

            if (score >= DefiniteAttackThreshold &&
                result.MatchedHighConfidenceSignature)
            {
                // in the absence of a direct hit against a high-confidence signature,
                // a full score just rates as worth watching.
                evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                ProtectHelper.AddFiltersFromResult(evaluation, result);
            }
            else if (score >= WorthWatchingThreshold)
            {
                evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                ProtectHelper.AddFiltersFromResult(evaluation, result);
            }

            return evaluation;
        }

        /// <summary>
        /// Does nothing when the mode is OFF or the query is null or empty. Otherwise it finds
        /// injections, returns early if the request is excluded for this rule, and records each
        /// injection. In blocking mode it throws AttackBlockedException.
        /// </summary>
        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            if (Mode == ProtectionMode.OFF ||
                String.IsNullOrEmpty(query))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;
            if (threadData.ProtectContext == null)
            {
                Logger.Warn("No RASP context found during query execution.");
                return;
            }

            // Only the inputs that were saved in the protect context under this rule's Id are
            // searched for in the query.
            var inputs = threadData.ProtectContext?.GetInputs(this.Id);

            // queries carrying the canary value are not analyzed, unless the canary came in with a request input.
            if (!string.IsNullOrEmpty(Canary) &&
                query.Contains(Canary) &&
                !InputsContainCanary(inputs))
            {
                Logger.Trace(() => "SQL canary found. Query: " + query);
                return;
            }

            // When inputs is null this comparison is false, so execution goes on. The AgentLib
            // branch then treats null as an empty sequence.
            if (inputs?.Count <= 0)
            {
                Logger.Trace(() => $"No SQL Injection inputs to look for during {type} query - {query}");
                return;
            }

            List<SqlInjectionDetailsDTM> injections = null;

            if (_useAgentLib)
            {
                var inputsEnum = inputs ?? Enumerable.Empty<UserInputDTM>();
                foreach (var input in inputsEnum)
                {
                    // An input whose vector is null is skipped. Otherwise the vector, not the raw
                    // Value, is searched for in the query.
                    var inputValue = input.GetVector();
                    if (inputValue != null)
                    {
                        // Only the first case-insensitive occurrence is passed to AgentLib, so
                        // later repeats of the same input in the query are not checked separately.
                        var index = query.IndexOf(inputValue, StringComparison.OrdinalIgnoreCase);
                        if (index != -1)
                        {
                            var dbType = ConvertInputType(type);
                            // AgentLib receives the input's start index and length within the
                            // query, along with the mapped dialect. A null result means it found
                            // no injection at that position.
                            var result = _protectAgentLib.CheckQueryForSqlInjection(index, inputValue.Length, dbType, query);

                            if (result == null)
                            {
                                Logger.Trace(() => $"No SQL injections found by AgentLib in {type} query - {query}");
                            }
                            else
                            {
                                Logger.Trace(() => $"SQL injection detected by AgentLib in {type} query. Text: {query}. Input: {inputValue}. Start position: {result.BoundaryOverrunIndex}. End position {result.EndIndex}");
                                // AgentLib's positions are cast to int to fill the details object,
                                // which also keeps the input that caused the injection.
                                var injection = new SqlInjectionDetailsDTM(query)
                                {
                                    Start = (int)result.StartIndex,
                                    Input = input,
                                    End = (int)result.EndIndex,
                                    BoundaryOverrunIndex = (int)result.BoundaryOverrunIndex,
                                    InputBoundaryIndex = (int)result.InputBoundaryIndex
                                };
                                // The list is created only on the first hit, so it stays null when
                                // nothing is found, and the check after both branches handles that
                                // case.
                                if (injections == null)
                                {
                                    injections = new List<SqlInjectionDetailsDTM>();
                                }
                                injections.Add(injection);
                            }
                        }
                    }
                }
            }
            else
            {
                // A new scanner is created for every query, chosen by GetScanner from the database
                // type.
                injections = GetScanner(type).FindInjections(query, inputs);

                foreach (var injection in injections)
                {
                    Logger.Trace(() => $"SQL injection detected in {type} query. Text: {query}. Start position: {injection.Start}. End position {injection.End}");
                }
            }

            if (injections == null || injections.Count <= 0)
            {
                Logger.Trace(() => $"No injections found in {type} query - {query}");
                return;
            }

            // The stack is only captured once an injection exists, because exclusion rules are
            // judged with it along with the request and its activity.
            var stack = _stackTraceProvider.GenerateProtectStackTrace();
            if (_ruleExclusionManager.IsExcluded(this.Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            // In blocking mode the loop throws right after reporting the first injection, so later
            // injections in the same query are never recorded. In other modes every injection is
            // recorded.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            for (var i = 0; i < injections.Count; i++)
            {
                var injection = injections[i];
                // A fresh ProtectInfo is built from the thread data for each injection reported.
                var info = ProtectInfo.Create(threadData);
                ReportInjection(info, injection, stack, shouldBlock);

                if (shouldBlock)
                {
                    throw new AttackBlockedException("SQL injection detected");
                }
            }
        }

        /// <summary>
        /// The sanitized details are serialized to JSON and embedded unchanged through JRaw. The
        /// timestamp comes from the input's time, or the current UTC time when the injection has no
        /// input.
        /// </summary>
        private void ReportInjection(ProtectInfo protectInfo, SqlInjectionDetailsDTM injection, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            var sample = new ProtectRuleSampleDTM
            {
                // Calling sanitizer here because the input may overlap and cover the password or other sensitive bit.
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = injection.Input,
                Timestamp = new ProtectRuleSampleTimestamp((injection.Input is null) ? DateTime.UtcNow : injection.Input.Time)
            };

            // A sample is recorded as BLOCKED when the request is about to be stopped, and as
            // EXPLOITED otherwise.
            var result = (shouldBlock) ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
            _sampleRecorder.RecordSample(protectInfo, this.Id, sample, result, true);
        }

        /// <summary>
        /// Each input is checked by its vector, falling back to Value when the vector is null. Null
        /// entries are ignored, and a null list yields false.
        /// </summary>
        private static bool InputsContainCanary(IEnumerable<UserInputDTM> inputs)
        {
            return inputs != null && inputs.Any(input =>
                input != null &&
                (input.GetVector() ?? input.Value)?.IndexOf(Canary, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Mongodb, Unknown and any unlisted type all fall back to DefaultSqlScanner, so this
        /// method never fails on an unexpected value.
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
        /// Maps the agent's database type to the AgentLib enum. Unlike GetScanner, an unlisted
        /// value throws ArgumentOutOfRangeException, and that exception leaves
        /// OnDatabaseQueryIssued through the AgentLib branch.
        /// </summary>
        private static Telrario.AgentLib.DatabaseType ConvertInputType(DatabaseType dbType)
        {
            switch (dbType)
            {
                case DatabaseType.DB2:
                    return Telrario.AgentLib.DatabaseType.DB2;
                case DatabaseType.Mongodb:
                    return Telrario.AgentLib.DatabaseType.MongoDB;
                case DatabaseType.Oracle:
                    return Telrario.AgentLib.DatabaseType.Oracle;
                case DatabaseType.Mysql:
                    return Telrario.AgentLib.DatabaseType.MySQL;
                case DatabaseType.Postgres:
                    return Telrario.AgentLib.DatabaseType.Postgres;
                case DatabaseType.Sqlserver:
                    return Telrario.AgentLib.DatabaseType.SqlServer;
                case DatabaseType.Sqlite:
                    return Telrario.AgentLib.DatabaseType.Sqlite;
                case DatabaseType.Unknown:
                    return Telrario.AgentLib.DatabaseType.Unknown;
                default:
                    throw new ArgumentOutOfRangeException("dbType", $"Unexpected Input Type: {dbType}");
            }
        }
    }
}
