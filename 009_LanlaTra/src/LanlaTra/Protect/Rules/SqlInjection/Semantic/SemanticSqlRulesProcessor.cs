/*
 * Applies four semantic SQL injection rules to each database query issued by the application.
 * Configure resolves each rule's protection mode into the shared conditions table, and
 * OnDatabaseQueryIssued reads those modes to decide whether to analyze, record and block. A query
 * goes to the semantic analyzer, and each finding from a successful analysis is mapped to its
 * rule, filtered by mode and code exclusions, and recorded as a sample against the current
 * request. If any recorded finding's rule is in a blocking mode, an AttackBlockedException is
 * thrown once all samples are recorded. Configure must run first; until then every query is
 * ignored.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Exceptions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic
{
    /// <summary>
    /// Implementation of the protect sql-injection-semantic-* rules.
    /// </summary>
    public class SemanticSqlRulesProcessor : ISqlSemanticRulesProcessor
    {
        /// <summary>
        /// This is a container of all possible Semantic SQL Finding Types, and their
        /// respective rule info (i.e rule name, current mode). We use this to compartmentalize
        /// information about each finding.
        /// </summary>
        private readonly IDictionary<SemanticSqlFindingType, Condition> conditions = new Dictionary<SemanticSqlFindingType, Condition>
        {
            {
                SemanticSqlFindingType.Chaining,
                new Condition
                {
                    Rule = "sql-injection-semantic-chaining",
                    Mode = ProtectionMode.OFF
                }
            },
            {
                SemanticSqlFindingType.SuspiciousUnion,
                new Condition
                {
                    Rule = "sql-injection-semantic-suspicious-unions",
                    Mode = ProtectionMode.OFF
                }
            },
            {
                SemanticSqlFindingType.DangerousFunction,
                new Condition
                {
                    Rule = "sql-injection-semantic-dangerous-functions",
                    Mode = ProtectionMode.OFF
                }
            },
            {
                SemanticSqlFindingType.Tautology,
                new Condition
                {
                    Rule = "sql-injection-semantic-tautologies",
                    Mode = ProtectionMode.OFF
                }
            }
        };

        private readonly IRequestContext requestContext;
        private readonly IProtectSampleRecorder sampleRecorder;
        private readonly IExclusionManager exclusionManager;
        private readonly ISqlSemanticAnalyzer sqlSemanticAnalyzer;
        private readonly IConfiguration configuration;
        private readonly IStackTraceProvider stackTraceProvider;
        private readonly IProtectRuleModeEvaluator ruleModeEvaluator;
        /// <summary>
        /// Set only at the end of Configure; while false, OnDatabaseQueryIssued returns without
        /// analyzing anything.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Cached by Configure so that queries skip the analyzer entirely when all four rules
        /// resolve to OFF.
        /// </summary>
        private bool isAnyRuleEnabled;

        /// <summary>
        /// Primary constructor.
        /// </summary>
        /// <param name="requestContext">The <see cref="IRequestContext"/>.</param>
        /// <param name="sampleRecorder">The <see cref="IProtectSampleRecorder"/>.</param>
        /// <param name="exclusionManager">The <see cref="IExclusionManager"/> implementation.</param>
        /// <param name="sqlSemanticAnalyzer">The underlying <see cref="ISqlSemanticAnalyzer"/>.</param>
        /// <param name="config">The agent <see cref="IConfiguration"/>.</param>
        /// <param name="stackTraceProvider">The <see cref="IStackTraceProvider"/> implementation.</param>
        /// <param name="ruleModeEvaluator">The <see cref="IProtectRuleModeEvaluator"/> implementation.</param>
        public SemanticSqlRulesProcessor(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            ISqlSemanticAnalyzer sqlSemanticAnalyzer,
            IConfiguration config,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            this.requestContext = requestContext;
            this.sampleRecorder = sampleRecorder;
            this.exclusionManager = exclusionManager;
            this.sqlSemanticAnalyzer = sqlSemanticAnalyzer;
            configuration = config;
            this.stackTraceProvider = stackTraceProvider;
            this.ruleModeEvaluator = ruleModeEvaluator;
        }

        public void Configure(AppCreationSettings appCreationSettings)
        {
            // All four rules are resolved the same way, from the "protect.rules.<rule>.mode" key
            // and the rule name, and each result overwrites the OFF default in the shared table.
            conditions[SemanticSqlFindingType.Chaining].Mode =
                ruleModeEvaluator.GetMode(
                    configuration,
                    "protect.rules.sql-injection-semantic-chaining.mode",
                    conditions[SemanticSqlFindingType.Chaining].Rule,
                    null,
                    appCreationSettings);

            conditions[SemanticSqlFindingType.SuspiciousUnion].Mode =
                ruleModeEvaluator.GetMode(
                    configuration,
                    "protect.rules.sql-injection-semantic-suspicious-unions.mode",
                    conditions[SemanticSqlFindingType.SuspiciousUnion].Rule,
                    null,
                    appCreationSettings);

            conditions[SemanticSqlFindingType.DangerousFunction].Mode =
                ruleModeEvaluator.GetMode(
                    configuration,
                    "protect.rules.sql-injection-semantic-dangerous-functions.mode",
                    conditions[SemanticSqlFindingType.DangerousFunction].Rule,
                    null,
                    appCreationSettings);

            conditions[SemanticSqlFindingType.Tautology].Mode =
                ruleModeEvaluator.GetMode(
                    configuration,
                    "protect.rules.sql-injection-semantic-tautologies.mode",
                    conditions[SemanticSqlFindingType.Tautology].Rule,
                    null,
                    appCreationSettings);

            // True when at least one rule is not OFF. For example, if only the tautologies rule is
            // enabled, this is true and every query is analyzed, but findings of the other three
            // types are dropped later in ProcessFindings.
            isAnyRuleEnabled = !conditions.All(kvp => kvp.Value.Mode == ProtectionMode.OFF);
            // The summary is passed as a delegate, so whether to build it is up to the logger.
            Logging.LogDebug(() => PrintFindings());

            if (!isAnyRuleEnabled)
            {
                Logging.LogDebug(() => "Semantic Sql Processor: All rules were detected to be disabled, all semantic SQL processing will be suppressed.");
            }
            // Set last, after every mode and isAnyRuleEnabled are in place, so no query is
            // processed against half-resolved modes.
            this.initialized = true;
        }

        public void OnDatabaseQueryIssued(DatabaseType dbType, string commandText)
        {
            // An unconfigured processor, all rules being OFF, or a null or empty query each end
            // processing before the analyzer is called.
            if (!initialized || !isAnyRuleEnabled || string.IsNullOrEmpty(commandText))
            {
                return;
            }

            // The analyzer parses the text for the given database type and returns a status
            // together with any findings.
            SemanticSqlAnalysisOutcome result = this.sqlSemanticAnalyzer.Walk(commandText, dbType);

            // An unknown dialect is an expected outcome, so it is logged only at verbose level and
            // is not treated as an error.
            if (result.Status == SemanticSqlAnalysisStatus.DialectUnknown)
            {
                Logging.LogVerbose(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: Unsupported/unknown dialect {dbType}.");
                return;
            }

            // Any other non-success status is logged as a warning, while the query text itself is
            // written only at debug level.
            if (result.Status != SemanticSqlAnalysisStatus.Success)
            {
                Logging.LogWarning(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: A non-success status of '{result.Status}' occured while processing query of assumed type {dbType}. " +
                                        "Context will be logged to TRACE.");

                Logging.LogDebug(() => $"During processing of query, the erring input was '{commandText}'.");
                return;
            }

            // A successful analysis with no findings ends here, without checking exclusions or
            // capturing a stack trace.
            if (result.Findings.Count > 0)
            {
                ProcessFindings(dbType, commandText, result);
            }
        }

        private void ProcessFindings(
            DatabaseType dbType,
            string query,
            SemanticSqlAnalysisOutcome result)
        {
            Logging.LogDebug(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: Semantic SQL Findings for {dbType} query: {query}");

            // Check for coarse grain condition: Are there code exclusions at all for analyzing SQL?
            var removeAny = exclusionManager.HasCodeExclusions(ExclusionMode.Protect);
            // One stack trace is captured per query and shared by every exclusion check and every
            // sample.
            List<ProtectionRuleSampleStackTraceElement> stackTrace = this.stackTraceProvider.GenerateProtectStackTrace();
            // Accumulates across the loop so that blocking is deferred until every finding has
            // been recorded.
            bool finalBlockCondition = false;
            foreach (SemanticSqlFinding finding in result.Findings)
            {
                // The indexer throws KeyNotFoundException for any finding type that is not one of
                // the four keys in the table.
                Condition conditionMapping = conditions[finding.Type];
                string ruleName = conditionMapping.Rule;

                // Findings whose rule is OFF are dropped; this only happens when some rules are
                // enabled and others are not.
                if (conditionMapping.Mode == ProtectionMode.OFF)
                {
                    continue;
                }

                Logging.LogDebug(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: Finding detected with type {finding.Type} " +
                                       $"and interval [{finding.Contexts.Interval.Start},{finding.Contexts.Interval.End}] ({finding.Contexts.Text})");

                // Evaluate the rule-specific code exclusion only if there are code exclusions at all.
                if (removeAny && this.exclusionManager.IsCodeExclusion(ExclusionMode.Protect, ruleName, stackTrace))
                {
                    Logging.LogDebug(() => $"{nameof(SemanticSqlRulesProcessor)}.{nameof(OnDatabaseQueryIssued)}: Finding excluded by Code Exclusion.");
                    continue;
                }

                // A single timestamp is used for both the input time and the sample timestamp.
                var timestamp = DateTime.UtcNow;
                // BLOCKING and BLOCK_AT_PERIMETER both count as blocking here; every other non-OFF
                // mode only reports.
                var blockCondition = conditionMapping.Mode == ProtectionMode.BLOCKING || conditionMapping.Mode == ProtectionMode.BLOCK_AT_PERIMETER;
                finalBlockCondition |= blockCondition;
                // The details carry the full query and the finding's start and end interval. The
                // input is marked effective only when the finding is not blocked.
                var sample = new ProtectRuleSampleDTM
                {
                    Details = new JRaw(JsonUtil.SerializeObject(new SqlInjectionSemanticDetailsDTM
                    {
                        Query = query,
                        Start = finding.Contexts.Interval.Start,
                        End = finding.Contexts.Interval.End
                    })),
                    Blocked = blockCondition,
                    Stack = stackTrace,
                    Input = new UserInputDTM
                    {
                        Applicable = true,
                        Effective = !blockCondition,
                        ConfirmedAttack = false,
                        Type = UserInputType.UNKNOWN,
                        Value = query,
                        Time = timestamp
                    },
                    Timestamp = new ProtectRuleSampleTimestamp(timestamp)
                };

                // For example, a chaining finding in BLOCKING mode plus a tautology finding in a
                // non-blocking mode record one EXPLOITED and one SUSPICIOUS sample, and then the
                // exception below is thrown.
                RuleAttackResult attackResult = blockCondition ? RuleAttackResult.EXPLOITED : RuleAttackResult.SUSPICIOUS;
                this.sampleRecorder.RecordSample(this.requestContext.Current, ruleName, sample, attackResult, true);
            }

            // Raised only after the loop, so every non-excluded finding is recorded before the
            // query is stopped; OFF or excluded findings never set this.
            if (finalBlockCondition)
            {
                // Surface the block condition
                throw new AttackBlockedException("SQL injection detected.");
            }
        }

        private string PrintFindings()
        {
            // Lists only the rules that are not OFF, each as "rule (mode)"; with nothing enabled
            // the message reports 0 rules and an empty list.
            var enabledRules = this.conditions.Where(kvp => kvp.Value.Mode != ProtectionMode.OFF).Select((kvp) => $"{kvp.Value.Rule} ({kvp.Value.Mode})").ToArray();
            return $"Semantic Sql Processor was configured: {enabledRules.Length} rules enabled - ({string.Join(", ", enabledRules)}).";
        }

        /// <summary>
        /// A mutable pair stored in the conditions table: Configure overwrites Mode, while Rule
        /// stays as initialized and is used both as the exclusion key and as the sample rule name.
        /// </summary>
        private class Condition
        {
            public string Rule { get; set; }

            public ProtectionMode Mode { get; set; }
        }
    }
}
