/*
 * Detects SQL injection by tracing request inputs into database queries. During input evaluation a
 * cheap checker flags likely inputs, and probe analysis scores inputs against signatures. When a
 * query is issued, the inputs stored for this rule in the current thread's protect context are
 * searched for in the query text, either by the AgentLib native check or by a scanner for the
 * database type. Each finding is recorded as a sample, and in blocking mode an exception stops the
 * query. Mode and the choice between AgentLib and scanners are set only in Configure, and
 * OnDatabaseQueryIssued reads both.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.Sql;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Util;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;


namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Blocking rule for SQL Injection. This rule relies on input tracing and filtering.
    /// </summary>
    public class SqlInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, Probes.IProbeAnalysisProtectRule, ISqlInjectionInputTracingProtectRule
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(SqlInjectionInputTracingProtectRule));

        /// <summary>
        /// Minimum score a cookie input needs before it is evaluated further.
        /// </summary>
        private const int CookieMinimum = 4;

        private readonly IConfiguration _config;

        public string Id => "sql-injection";

        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// The attack threshold reuses the cookie floor, so both are 4, and a cookie input that
        /// passes the floor has also reached the attack score.
        /// </summary>
        public int DefiniteAttackThreshold => CookieMinimum;

        /// <summary>
        /// Scores of 2 or 3 are worth watching for non-cookie inputs, as are scores of 4 or more
        /// that have no high-confidence signature.
        /// </summary>
        public int WorthWatchingThreshold => 2;

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        /// <summary>
        /// EvaluateInput returns this one instance for every worth-watching input, so each caller
        /// gets the same object.
        /// </summary>
        private readonly InputEvaluation _worthWatchingV2Evaluation;
        private readonly Product.Protect.AgentLib.IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        /// <summary>
        /// Assigned only by TryCreate in Configure and read only while _useAgentLib is true.
        /// </summary>
        private Product.Protect.AgentLib.IProtectAgentLib _protectAgentLib;
        private bool _useAgentLib;

        public SqlInjectionInputTracingProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory, IProtectDataSanitizer protectDataSanitizer,
            Product.Protect.AgentLib.IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            // Built once here with the fixed WorthWatchingV2Id filter match, so EvaluateInput
            // allocates nothing per input.
            _worthWatchingV2Evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            _worthWatchingV2Evaluation.AddFilterMatch(WorthWatchingV2Id, 0);
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            // The signature evaluator is created from this rule instance together with the
            // configuration, features evaluator and regex factory.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
        }

        public void Configure()
        {
            // Mode is resolved from the rule's own configuration key together with its Id;
            // NO_ACTION later makes every entry point return early.
            ProtectionMode mode = _ruleModeEvaluator.GetMode("protect.rules.sql-injection.mode", Id);
            Mode = mode;

            // When the feature flag is on and the wrapper cannot be created, the flag is cleared,
            // so queries fall back to the scanner path and never call an uncreated AgentLib.
            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            if (_useAgentLib)
            {
                Logger.Trace("Sql Injection sink analysis configured to use AgentLib.");
                bool success = _protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib);
                if (!success)
                {
                    Logger.Warn("Failed to create AgentLib. Sql Injection sink analysis will use agent analysis.");
                    _useAgentLib = false;
                }
            }
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, true);
        }

        public bool AppliesToInputType(UserInputType inputType)
        {
            // Only these input types are traced for SQL injection; any other type, including ones
            // added to the enum later, returns false.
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

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // In NO_ACTION mode no input is evaluated and null is returned.
            if (Mode == ProtectionMode.NO_ACTION)
            {
                return null;
            }

            if (value == null)
            {
                return null;
            }

            // A header named Content-Type, matched case-insensitively, is skipped when its value
            // starts with "multipart/form-data;". The prefix test is ordinal and case-sensitive:
            // "multipart/form-data; boundary=x" is skipped, while "Multipart/Form-Data;
            // boundary=x" goes on to the checker.
            if (IsMultipartContentType(inputType, inputName, value))
            {
                return null;
            }

            // Only a WORTH_WATCHING result yields an evaluation, and it is the shared instance;
            // every other result gives null.
            if (SqliWorthWatchingChecker.Evaluate(value, traits) != EvaluationResult.WORTH_WATCHING)
            {
                return null;
            }
            else
            {
                return _worthWatchingV2Evaluation;
            }
        }

        public InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.NO_ACTION)
            {
                return null;
            }

            if (input.Value == null)
            {
                return null;
            }

            // Probe analysis uses full signature scoring rather than the cheap checker used by
            // EvaluateInput.
            return EvaluateUsingPatterns(input.Value, input.Type);
        }

        private static bool IsMultipartContentType(UserInputType inputType, string inputName, string inputValue)
        {
            if (inputType == UserInputType.HEADER && string.Compare("Content-Type", inputName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return inputValue.StartsWith("multipart/form-data;", StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Turns a signature score into an evaluation. A null signature result, or a score that no
        /// case matches, returns null. Examples: a cookie value scoring 3 gives null; a parameter
        /// scoring 3 gives WORTH_WATCHING; a parameter scoring 5 with a high-confidence signature
        /// gives MATCHED_ATTACK_SIGNATURE; the same score without one gives WORTH_WATCHING; a score
        /// of 1 gives null.
        /// </summary>
        private InputEvaluation EvaluateUsingPatterns(string value, UserInputType inputType)
        {
            InputEvaluation evaluation = null;

            var signatureResult = _evaluator.Evaluate(value, onlyCheckIfAllConditionsMet: true);

            if (signatureResult != null)
            {
                var score = signatureResult.TotalScore;

                switch (score)
                {
                    // This case must stay first. Otherwise a cookie scoring 2 or 3 would fall into
                    // the worth-watching case below.
                    case int i when i < CookieMinimum && (inputType == UserInputType.COOKIE_VALUE || inputType == UserInputType.COOKIE_NAME):
                        Logger.Debug(new LogMessageGenerator(() => $"{inputType} ticket scored {score} but did not elevated requirement for cookies of {CookieMinimum}"));
                        return null;
                    // Both the score and a high-confidence match are required; a high score alone
                    // only reaches the worth-watching case.
                    case int i when i >= DefiniteAttackThreshold && signatureResult.MatchedHighConfidenceSignature:
                        evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                        ProtectHelper.AddFiltersFromResult(evaluation, signatureResult);
                        break;
                    case int i when i >= WorthWatchingThreshold:
                        evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                        ProtectHelper.AddFiltersFromResult(evaluation, signatureResult);
                        break;
                    default:
                        break;
                }
            }

            return evaluation;
        }

        /// <summary>
        /// Runs for each issued query. It checks the query against the inputs collected earlier for
        /// this rule's Id, then reports and possibly blocks.
        /// </summary>
        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            if (string.IsNullOrEmpty(query) ||
                Mode == ProtectionMode.NO_ACTION)
            {
                return;
            }

            Logger.Trace($"SqlInjectionRule: {query}. Sanitizer: {_protectDataSanitizer}");

            // Without thread data there are no traced inputs or request to report against, so the
            // query passes unchecked.
            var context = _threadDataContainer.ThreadData;

            if (context == null)
            {
                Logger.Warn("No RASP context found during query execution.");
                return;
            }

            // The null-conditional covers a thread that has data but no protect context; a missing
            // or empty input list ends the check.
            var inputs = context.ProtectContext?.GetInputs(Id);
            if (inputs == null || inputs.Count <= 0)
            {
                Logger.Trace(() => $"No SQL Injection inputs to look for during {type} query - {query}");
                return;
            }

            List<Common.TeamServerMessages.Details.SqlInjectionDetailsDTM> injections = null;
            if (_useAgentLib)
            {
                foreach (var input in inputs ?? Enumerable.Empty<UserInputDTM>())
                {
                    // The vector is the text searched for in the query; inputs without one are
                    // skipped.
                    string inputValue = input.GetVector();
                    if (inputValue == null)
                    {
                        continue;
                    }

                    // Only the first case-insensitive occurrence is located, and its offset and
                    // length go to AgentLib. Example: the input "1 or 1=1" in "SELECT * FROM t
                    // WHERE id=1 OR 1=1" gives offset 25 and length 8.
                    int offset = query.IndexOf(inputValue, StringComparison.OrdinalIgnoreCase);
                    if (offset != -1)
                    {
                        var dbType = ConvertInputType(type);
                        // A null result means AgentLib found no injection for this input, and the
                        // next input is tried.
                        var result = _protectAgentLib.CheckQueryForSqlInjection(offset, inputValue?.Length ?? 0, dbType, query);
                        if (result == null)
                        {
                            Logger.Trace(() => $"No SQL injections found by AgentLib in {type} query - {query}");
                            continue;
                        }

                        Logger.Trace(() => $"SQL injection detected by AgentLib in {type} query. Text: {query}. Input: {inputValue}. Start position: {result.BoundaryOverrunIndex}. End position {result.EndIndex}");

                        // AgentLib's indexes are cast to int for the details message, and the
                        // matching input is attached so the sample can carry it.
                        var injection = new Common.TeamServerMessages.Details.SqlInjectionDetailsDTM(query)
                        {
                            Start = (int)result.StartIndex,
                            Input = input,
                            End = (int)result.EndIndex,
                            BoundaryOverrunIndex = (int)result.BoundaryOverrunIndex,
                            InputBoundaryIndex = (int)result.InputBoundaryIndex
                        };

                        // The list is created lazily, so it stays null when no input produced a
                        // finding.
                        if (injections == null)
                        {
                            injections = new List<Common.TeamServerMessages.Details.SqlInjectionDetailsDTM>();
                        }
                        injections.Add(injection);
                    }
                }
            }
            else
            {
                // A new scanner is created for each query, chosen by database type; it searches
                // for all inputs at once.
                var scanner = GetScanner(type);
                injections = scanner.FindInjections(query, inputs);
                foreach (var injection in injections)
                {
                    Logger.Trace(() => $"SQL injection detected in {type} query. Text: {query}. Start position: {injection.Start}. End position {injection.End}");
                }
            }

            if (injections != null && injections.Count > 0)
            {
                // The stack trace is generated only when there is something to report.
                var stack = _stackTraceProvider.GenerateProtectStackTrace();

                // The exclusion check covers the whole query: an excluded request reports nothing
                // and blocks nothing.
                if (_ruleExclusionManager.IsExcluded(Id, context.Request, context.RequestActivity, stack))
                {
                    return;
                }

                // The blocking decision is made once for all findings of this query.
                var shouldBlock = ProtectHelper.IsInBlockingMode(this);
                for (int i = 0; i < injections.Count; ++i)
                {
                    var injection = injections[i];
                    // In blocking mode the first finding is recorded and then the exception is
                    // thrown, so only that one is reported; otherwise every finding is recorded as
                    // exploited.
                    ReportInjection(ProtectInfo.Create(context), injection, stack, shouldBlock);
                    if (shouldBlock)
                    {
                        throw new AttackBlockedException("SQL injection detected");
                    }
                }
            }
            else
            {
                Logger.Trace(() => $"No injections found in {type} query - {query}");
            }
        }

        private void ReportInjection(ProtectInfo protectInfo, SqlInjectionDetailsDTM injection, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            // The details are sanitized before serialization and wrapped as raw JSON, so they are
            // embedded without being encoded again. The timestamp uses the input's time, or the
            // current UTC time when there is no input.
            var sample = new ProtectRuleSampleDTM
            {
                Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = injection.Input,
                Timestamp = new ProtectRuleSampleTimestamp(injection.Input?.Time ?? DateTime.UtcNow)
            };

            // The outcome matches the blocking decision: BLOCKED when the query is stopped,
            // otherwise EXPLOITED.
            var result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
            _sampleRecorder.RecordSample(protectInfo, Id, sample, result, addToApplicationActivity: true);
        }

        /// <summary>
        /// MongoDB, Unknown and any unlisted type all fall back to the default scanner, so this
        /// never throws for a new enum value.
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
        /// Maps the message enum to AgentLib's enum, with MongoDB sent as Unknown. An unlisted
        /// value throws ArgumentOutOfRangeException, which propagates out of OnDatabaseQueryIssued,
        /// unlike GetScanner, which falls back to a default.
        /// </summary>
        private static Telrario.AgentLib.DatabaseType ConvertInputType(Common.TeamServerMessages.Details.DatabaseType dbType)
        {
            Telrario.AgentLib.DatabaseType type;
            switch (dbType)
            {
                case Common.TeamServerMessages.Details.DatabaseType.DB2:
                    type = Telrario.AgentLib.DatabaseType.DB2;
                    break;
                case Common.TeamServerMessages.Details.DatabaseType.Sqlserver:
                    type = Telrario.AgentLib.DatabaseType.Sqlserver;
                    break;
                case Common.TeamServerMessages.Details.DatabaseType.Postgres:
                    type = Telrario.AgentLib.DatabaseType.Postgres;
                    break;
                case Common.TeamServerMessages.Details.DatabaseType.Mongodb:
                    type = Telrario.AgentLib.DatabaseType.Unknown;
                    break;
                case Common.TeamServerMessages.Details.DatabaseType.Mysql:
                    type = Telrario.AgentLib.DatabaseType.MySQL;
                    break;
                case Common.TeamServerMessages.Details.DatabaseType.Unknown:
                    type = Telrario.AgentLib.DatabaseType.Unknown;
                    break;
                case Common.TeamServerMessages.Details.DatabaseType.Sqlite:
                    type = Telrario.AgentLib.DatabaseType.Sqlite;
                    break;
                case Common.TeamServerMessages.Details.DatabaseType.Oracle:
                    type = Telrario.AgentLib.DatabaseType.Oracle;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dbType), $"Unexpected Input Type: {dbType}");
            }
            return type;
        }

        /// <summary>
        /// Filter id attached to the shared worth-watching evaluation built in the constructor.
        /// </summary>
        private const string WorthWatchingV2Id = "SQLI-WORTH-WATCHING-V2";
    }
}
