/*
 * Reacts to each database query the application issues. Once configured, the query goes through
 * the semantic analyzer, and each finding whose rule mode is not OFF and that no code exclusion
 * covers is recorded as a rule sample, marked blocked or alerted by its rule's mode. If any
 * recorded finding's rule blocks, an AttackBlockedException is thrown after all samples are
 * recorded. Configure must run first; until then, and whenever all four rules are OFF, queries are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic
{
    public class SemanticSqlRulesProcessor : ISqlSemanticRulesProcessor
    {
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly ISqlSemanticAnalyzer _sqlSemanticAnalyzer;
        private readonly Common.Configurations.IConfiguration _config;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        /// <summary>
        /// Maps each finding type to its rule id and mode. All modes start OFF and Configure
        /// overwrites them in place. A finding type missing from this table would make the lookup
        /// in ProcessSemanticFindings throw KeyNotFoundException.
        /// </summary>
        private readonly IDictionary<SemanticSqlFindingType, RuleTypeTuple> _ruleModes = new Dictionary<SemanticSqlFindingType, RuleTypeTuple>
        {
            {SemanticSqlFindingType.Chaining, new RuleTypeTuple { RuleId = "sql-injection-semantic-chaining", Mode = ProtectionMode.OFF}},
            {SemanticSqlFindingType.SuspiciousUnion, new RuleTypeTuple { RuleId = "sql-injection-semantic-suspicious-unions", Mode = ProtectionMode.OFF}},
            {SemanticSqlFindingType.DangerousFunction, new RuleTypeTuple { RuleId = "sql-injection-semantic-dangerous-functions", Mode = ProtectionMode.OFF}},
            {SemanticSqlFindingType.Tautology, new RuleTypeTuple { RuleId = "sql-injection-semantic-tautologies", Mode = ProtectionMode.OFF}}
        };

        /// <summary>
        /// Stays false until Configure completes, so queries issued earlier are skipped entirely.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// Lets OnDatabaseQueryIssued skip analysis, and its parsing cost, when no rule could act
        /// on a finding.
        /// </summary>
        private bool _allRulesDisabled;

        public SemanticSqlRulesProcessor(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager, ISqlSemanticAnalyzer sqlSemanticAnalyzer, Common.Configurations.IConfiguration config,
            IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _sqlSemanticAnalyzer = sqlSemanticAnalyzer;
            _config = config;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
        }

        /// <summary>
        /// Resolves each rule's mode from its configuration key and rule id with the app creation
        /// settings, stores it on the shared tuple, and then computes whether every rule is OFF.
        /// </summary>
        public void Configure(AppCreationSettings appCreationSettings)
        {
            var chainingMode = _ruleModeEvaluator.GetMode(_config, "protect.rules.sql-injection-semantic-chaining.mode", _ruleModes[SemanticSqlFindingType.Chaining].RuleId, null, appCreationSettings);
            var suspiciousUnionMode = _ruleModeEvaluator.GetMode(_config, "protect.rules.sql-injection-semantic-suspicious-unions.mode", _ruleModes[SemanticSqlFindingType.SuspiciousUnion].RuleId, null, appCreationSettings);
            var dangerousMode = _ruleModeEvaluator.GetMode(_config, "protect.rules.sql-injection-semantic-dangerous-functions.mode", _ruleModes[SemanticSqlFindingType.DangerousFunction].RuleId, null, appCreationSettings);
            var tautologyMode = _ruleModeEvaluator.GetMode(_config, "protect.rules.sql-injection-semantic-tautologies.mode", _ruleModes[SemanticSqlFindingType.Tautology].RuleId, null, appCreationSettings);

            _ruleModes[SemanticSqlFindingType.Chaining].Mode = chainingMode;
            _ruleModes[SemanticSqlFindingType.SuspiciousUnion].Mode = suspiciousUnionMode;
            _ruleModes[SemanticSqlFindingType.DangerousFunction].Mode = dangerousMode;
            _ruleModes[SemanticSqlFindingType.Tautology].Mode = tautologyMode;

            _allRulesDisabled = _ruleModes.All(x => x.Value.Mode == ProtectionMode.OFF);

            Logging.LogDebug(() =>
            {
                var enabledRuleNames = _ruleModes.Where(x => x.Value.Mode != ProtectionMode.OFF).Select(x => $"{x.Value.RuleId} ({x.Value.Mode})").ToArray();
                return $"Semantic Sql Processor was configured: {enabledRuleNames.Length} rules enabled - ({string.Join(", ", enabledRuleNames)}).";
            });

            if (_allRulesDisabled)
            {
                Logging.LogDebug(() => "Semantic Sql Processor: All rules were detected to be disabled, all semantic SQL processing will be suppressed.");
            }

            _configured = true;
        }

        /// <summary>
        /// Skips analysis when not configured, when all rules are off, or for empty text. An
        /// unknown dialect is only logged verbosely, and any other non-success status is logged and
        /// dropped, so analysis failures never block the query.
        /// </summary>
        public void OnDatabaseQueryIssued(DatabaseType dbType, string commandText)
        {
            if (!_configured || _allRulesDisabled || string.IsNullOrEmpty(commandText))
            {
                return;
            }

            var outCome = _sqlSemanticAnalyzer.Walk(commandText, dbType);

            if (outCome.Status == SemanticSqlAnalysisStatus.DialectUnknown)
            {
                Logging.LogVerbose(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: Unsupported/unknown dialect {dbType}.");
                return;
            }

            if (outCome.Status != SemanticSqlAnalysisStatus.Success)
            {
                Logging.LogWarning(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: " +
                                         $"A non-success status of '{outCome.Status}' occured while processing query of assumed type {dbType}. " +
                                         "Context will be logged to TRACE.");
                // The full query text is kept to the debug level because it may hold user data.
                Logging.LogDebug(() => $"During processing of query, the erring input was '{commandText}'.");
                return;
            }

            if (outCome.Findings.Count > 0)
            {
                ProcessSemanticFindings(dbType, commandText, outCome);
            }
        }

        /// <summary>
        /// The exclusion check and the stack trace are computed once per query and shared by all
        /// its findings. Blocking is deferred to the end of the loop so every enabled finding is
        /// recorded first. For example, a BLOCK chaining finding and an alert-only tautology give
        /// one ATTACK_BLOCKED and one ATTACK_ALERTED sample, and then the exception is thrown.
        /// </summary>
        private void ProcessSemanticFindings(DatabaseType dbType, string commandText, SemanticSqlAnalysisOutcome outCome)
        {
            Logging.LogDebug(()=> $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: " +
                                  $"Semantic SQL Findings for {dbType} query: {commandText}");

            // When the manager reports no code exclusions, the per-finding exclusion lookup below
            // is skipped by short-circuit.
            bool codeExclusions = _exclusionManager.HasCodeExclusions(ExclusionMode.Protect);
            var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
            var shouldBlock = false;

            foreach (var finding in outCome.Findings)
            {
                var tuple = _ruleModes[finding.Type];
                var ruleId = tuple.RuleId;

                // A disabled rule's findings are dropped silently, with no sample and no effect on
                // blocking.
                if (tuple.Mode == ProtectionMode.OFF)
                {
                    continue;
                }

                Logging.LogDebug(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: Finding detected with type {finding.Type} " +
                                       $"and interval [{finding.Contexts.Interval.Start},{finding.Contexts.Interval.End}] ({finding.Contexts.Text})");

                if (codeExclusions && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, ruleId, stackTrace))
                {
                    Logging.LogDebug(()=> $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: Finding excluded by Code Exclusion.");
                    continue;
                }

                var timestamp = DateTime.UtcNow;
                // BLOCK_AT_PERIMETER is treated the same as BLOCK here, so either mode both marks
                // the sample blocked and triggers the exception.
                var shouldRuleBlock = tuple.Mode == ProtectionMode.BLOCK || tuple.Mode == ProtectionMode.BLOCK_AT_PERIMETER;

                // The OR accumulates across findings, so a single blocking rule is enough for the
                // whole query to be blocked.
                shouldBlock |= shouldRuleBlock;

                // The finding's interval is copied into the details as int offsets into the query
                // text, so the flagged span can be located in Query.
                var details = new SqlInjectionSemanticDetailsDTM
                {
                    Query = commandText,
                    Start = (int) finding.Contexts.Interval.Start,
                    End = (int) finding.Contexts.Interval.End
                };

                var ruleSampleDTM = new ProtectRuleSampleDTM
                {
                    Details = new JRaw(JsonUtil.SerializeObject(details)),
                    Blocked = shouldRuleBlock,
                    Stack = stackTrace,
                    Input = new UserInputDTM
                        {Applicable = true, Effective = !shouldRuleBlock, ConfirmedAttack = false, Type = UserInputType.SQL_INJECTION, Value = commandText, Time = timestamp},
                    Timestamp = new ProtectRuleSampleTimestamp(timestamp)
                };

                var attackResult = shouldRuleBlock ? RuleAttackResult.ATTACK_BLOCKED : RuleAttackResult.ATTACK_ALERTED;

                _sampleRecorder.RecordSample(_requestContext.Current, ruleId, ruleSampleDTM, attackResult, true);
            }

            if (shouldBlock)
            {
                // Thrown only after the loop, out of OnDatabaseQueryIssued, so the query is
                // stopped from this call.
                throw new AttackBlockedException("SQL injection detected.");
            }
        }

        /// <summary>
        /// Kept as a mutable class so that Configure can change Mode on the instances already
        /// stored in the dictionary.
        /// </summary>
        private class RuleTypeTuple
        {
            public string RuleId { get; set; }

            public ProtectionMode Mode { get; set; }
        }
    }
}
