using System;
using System.Linq;
using System.Collections.Generic;
using LanlaTra.Model.Http;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Product.Shared;
using Newtonsoft.Json.Linq;
using NLog;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    /// <summary>
    /// Defines components capable of processing queries to ensure security.
    /// </summary>
    public class SemanticSqlRulesProcessor : ISemanticSqlRulesProcessor
    {
        /// <summary>
        /// An <see cref="ILogger"/> instance to use for logging.
        /// </summary>
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(SemanticSqlRulesProcessor));

        /// <summary>
        /// Semantic SQL injection rules and their corresponding modes.
        /// </summary>
        private readonly IReadOnlyDictionary<SemanticSqlFindingType, RuleMode> _ruleModes = new Dictionary<SemanticSqlFindingType, RuleMode>
        {
            [SemanticSqlFindingType.Chaining] = new RuleMode("sql-injection-semantic-chaining"),
            [SemanticSqlFindingType.SuspiciousUnion] = new RuleMode("sql-injection-semantic-suspicious-unions"),
            [SemanticSqlFindingType.DangerousFunction] = new RuleMode("sql-injection-semantic-dangerous-functions"),
            [SemanticSqlFindingType.Tautology] = new RuleMode("sql-injection-semantic-tautologies"),
        };

        /// <summary>
        /// An <see cref="IThreadDataContainer"/> for thread data retrieval.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// An <see cref="IProtectSampleRecorder"/> for sample recording.
        /// </summary>
        private readonly IProtectSampleRecorder _sampleRecorder;

        /// <summary>
        /// An <see cref="IRuleExclusionManager"/> for rule exclusion determination.
        /// </summary>
        private readonly IRuleExclusionManager _ruleExclusionManager;

        /// <summary>
        /// An <see cref="ISemanticSqlAnalyzer"/> for query analysis and finding generation.
        /// </summary>
        private readonly ISemanticSqlAnalyzer _semanticSqlAnalyzer;

        /// <summary>
        /// A <see cref="IStackTraceProvider"/> for creating stack traces for protect findings.
        /// </summary>
        private readonly IStackTraceProvider _stackTraceProvider;

        /// <summary>
        /// An <see cref="IProtectRuleModeEvaluator"/> for rule mode determination.
        /// </summary>
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        /// <summary>
        /// An <see cref="IProtectDataSanitizer"/> for details sanitization.
        /// </summary>
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        /// <summary>
        /// Denotes whether or not this instance has been configured or not.
        /// </summary>
        private bool _configured;

        /// <summary>
        /// Denotes whether or not all semantic rules have been disabled.
        /// </summary>
        private bool _allRulesDisabled;

        /// <inheritdoc />
        public SemanticSqlRulesProcessor(
            IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager,
            ISemanticSqlAnalyzer semanticSqlAnalyzer,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectDataSanitizer protectDataSanitizer
        )
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _semanticSqlAnalyzer = semanticSqlAnalyzer;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
        }

        /// <inheritdoc />
        public void Configure()
        {
            // Each rule reads its mode from its own configuration key, and the key's middle
            // segment matches the rule id in the table.
            var chainingMode = _ruleModeEvaluator.GetMode(
                "protect.rules.sql-injection-semantic-chaining.mode",
                _ruleModes[SemanticSqlFindingType.Chaining].RuleId
            );

            var suspiciousUnionMode = _ruleModeEvaluator.GetMode(
                "protect.rules.sql-injection-semantic-suspicious-unions.mode",
                _ruleModes[SemanticSqlFindingType.SuspiciousUnion].RuleId
            );

            var dangerousFunctionMode = _ruleModeEvaluator.GetMode(
                "protect.rules.sql-injection-semantic-dangerous-functions.mode",
                _ruleModes[SemanticSqlFindingType.DangerousFunction].RuleId
            );

            var tautologyMode = _ruleModeEvaluator.GetMode(
                "protect.rules.sql-injection-semantic-tautologies.mode",
                _ruleModes[SemanticSqlFindingType.Tautology].RuleId
            );

            // The modes are written into the shared table only after all four reads, so a failing
            // GetMode leaves the previous modes in place.
            _ruleModes[SemanticSqlFindingType.Chaining].Mode = chainingMode;
            _ruleModes[SemanticSqlFindingType.SuspiciousUnion].Mode = suspiciousUnionMode;
            _ruleModes[SemanticSqlFindingType.DangerousFunction].Mode = dangerousFunctionMode;
            _ruleModes[SemanticSqlFindingType.Tautology].Mode = tautologyMode;

            // Computed from the freshly read modes, so it stays in step with the table only if
            // every rule is listed in this conjunction; a rule added to the table but not here
            // would be ignored whenever the other four are OFF.
            _allRulesDisabled = chainingMode == ProtectionMode.OFF
                && suspiciousUnionMode == ProtectionMode.OFF
                && dangerousFunctionMode == ProtectionMode.OFF
                && tautologyMode == ProtectionMode.OFF;

            Logger.Debug(() =>
            {
                // The query runs only when debug logging is enabled, since the message is built
                // inside the deferred callback.
                var configuredRules = _ruleModes
                    .Where(x => x.Value.Mode != ProtectionMode.OFF)
                    .Select(x => $"{x.Value.RuleId} ({x.Value.Mode})")
                    .ToArray();

                return $"Semantic Sql Processor was configured: {configuredRules.Length} rules enabled - ({string.Join(", ", configuredRules)}).";
            });

            if (_allRulesDisabled)
            {
                Logger.Debug(
                    "Semantic Sql Processor: All rules were detected to be disabled, " +
                    "all semantic SQL processing will be suppressed."
                );
            }

            // Set last, so a query issued before configuration, or while GetMode is still running,
            // is ignored rather than evaluated with rule modes still at their default.
            _configured = true;
        }

        /// <inheritdoc />
        public void OnDatabaseQueryIssued(DatabaseType dbType, string commandText)
        {
            /*
             * OnDatabaseQueryIssued hook workflow:
             * - Exit/quit gracefully if all rules are disabled and ignore this call altogether.
             * - Evaluate apathy. If all potential rules declare an apathy to this call, ignore it altogether.
             * - Request a walk:
             *   - If the walk does not succeed, log this as a warning along with its context.
             *   - If the results are okay and there is at least one finding, each finding of an active rule is processed.
             */

            if (!_configured || _allRulesDisabled || commandText == null || string.IsNullOrEmpty(commandText))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;

            // The stack trace is captured once per query and shared by every finding's sample and
            // by the exclusion check, rather than being regenerated per rule.
            var context = new FindingsProcessingContext(
                _stackTraceProvider.GenerateProtectStackTrace(),
                threadData.Request,
                commandText
            );

            // Rules that are OFF or excluded for this request and stack are left out, and the set
            // decides both whether the query is analyzed at all and which findings are recorded.
            var activeRuleIds = new HashSet<string>();

            foreach (var key in _ruleModes.Values)
            {
                if (!IgnoreRule(context, key.RuleId, key.Mode))
                {
                    activeRuleIds.Add(key.RuleId);
                }
            }

            // When no rule is active the walk is skipped entirely, which avoids parsing the query
            // on a request that could produce no reportable finding.
            if (activeRuleIds.Count == 0)
            {
                Logger.Trace("All rules have declared an apathy towards this database query, semantic analysis will be unconditionally ignored.");
                return;
            }

            var (status, findings) = _semanticSqlAnalyzer.Walk(commandText, dbType);

            switch (status)
            {
                case SemanticSqlAnalysisStatus.DialectUnknown:
                    // An unknown dialect is expected for some database types and is logged only at
                    // trace level, with no sample and no block.
                    Logger.Trace(() => $"Unsupported/unknown dialect {dbType} was detected.");
                    return;
                default:
                    // Any failed walk lets the query through without blocking; the full query text
                    // goes only to the debug log because it may hold user data.
                    if (status != SemanticSqlAnalysisStatus.Success)
                    {
                        Logger.Warn(
                            $"A non-success status of '{status}' occurred while processing query of assumed type {dbType}. "
                            + "Context will be logged to TRACE."
                        );
                        Logger.Debug(() => "During processing of query, the erring input was '" + commandText + "'.");
                        return;
                    }
                    break;
            }

            // Count cannot be negative, so this returns only when the walk succeeded with no
            // findings.
            if (findings.Count <= 0)
            {
                return;
            }

            Logger.Trace(() =>
                $"Processing {findings.Count} semantic SQL findings"
                + $" for {dbType} query: '{commandText}'."
            );

            foreach (var finding in findings)
            {
                // Indexing throws KeyNotFoundException if the analyzer returns a finding type with
                // no entry in the rule table, so every finding type the analyzer can produce needs
                // an entry there.
                var ruleId = _ruleModes[finding.Type];

                // The analyzer walks the query once for all rules, so it can return findings for
                // rules that are OFF or excluded; those are skipped here rather than before the
                // walk.
                if (!activeRuleIds.Contains(ruleId.RuleId))
                {
                    continue;
                }

                // ProtectInfo is created per finding from the same thread data, so each recorded
                // sample gets its own instance.
                ProcessFinding(finding, context, ProtectInfo.Create(threadData), ruleId.RuleId, ruleId.Mode);
            }

            if (context.ShouldBlock)
            {
                // Thrown only after every finding has been recorded, so a query with several
                // findings leaves one sample per active rule before the request is stopped.
                // Callers above the query hook must let this exception propagate for blocking to
                // take effect.
                throw new AttackBlockedException("SQL injection detected.");
            }
        }

        /// <summary>
        /// Determines whether or not the rule should be ignored by evaluating
        /// rule mode and rule exclusion.
        /// </summary>
        /// <param name="context">An inspection context.</param>
        /// <param name="ruleId">A rule identifier.</param>
        /// <param name="mode">A rule mode.</param>
        /// <returns>Whether or not the rule should be ignored.</returns>
        private bool IgnoreRule(FindingsProcessingContext context, string ruleId, ProtectionMode mode)
        {
            /*
             * Exit now if the rule mode is 'OFF'.
             */
            if (mode == ProtectionMode.OFF)
            {
                // OFF is checked before exclusions so disabled rules never reach the exclusion
                // manager.
                return true;
            }

            var threadData = _threadDataContainer.ThreadData;

            /*
             * Check and see if we've identified a rule that's excluded from processing.
             */
            if (_ruleExclusionManager.IsExcluded(ruleId, threadData.Request, threadData.RequestActivity, context.Stack))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles a <see cref="SemanticSqlFinding"/> in a request to do so.
        /// </summary>
        /// <param name="finding">A <see cref="SemanticSqlFinding"/>.</param>
        /// <param name="context">An inspection context.</param>
        /// <param name="protectInfo">Protect information.</param>
        /// <param name="ruleId">A rule identifier.</param>
        /// <param name="mode">A rule mode.</param>
        private void ProcessFinding(
            SemanticSqlFinding finding,
            FindingsProcessingContext context,
            ProtectInfo protectInfo,
            string ruleId,
            ProtectionMode mode
        )
        {
            Logger.Trace(() =>
                $"A {finding.Type} was detected: "
                + $"'{finding.Context.Text}' ({finding.Context.Interval.Start}, {finding.Context.Interval.End}).");

            /*
             * Determine whether or not we need to block after beginning to process the request.
             */
            var shouldBlock = mode == ProtectionMode.BLOCKING || mode == ProtectionMode.BLOCK_AT_PERIMETER;

            /*
             * Set up the details object.
             */
            var details = new SqlInjectionSemanticDetailsDTM
            {
                Query = context.CommandText,
                Start = (int)finding.Context.Interval.Start,
                End = (int)finding.Context.Interval.End
            };

            // One timestamp is shared by the input and the sample so both report the same moment
            // for this finding.
            var timestamp = DateTime.UtcNow;

            /*
             * Create a protection sample DTM.
             */
            var protectSampleDtm = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details))),
                Blocked = shouldBlock,
                Stack = context.Stack,
                Input = new UserInputDTM
                {
                    Applicable = true,
                    Effective = !shouldBlock,
                    ConfirmedAttack = false,
                    Type = UserInputType.UNKNOWN,
                    Value = context.CommandText,
                    Time = timestamp
                },
                Timestamp = new ProtectRuleSampleTimestamp(timestamp)
            };

            var result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

            // Recorded before the block flag is set, so a blocked finding is still reported even
            // though the query will not run.
            _sampleRecorder.RecordSample(protectInfo, ruleId, protectSampleDtm, result, true);

            if (shouldBlock)
            {
                // Only ever sets the flag to true; a later monitoring-mode finding cannot clear a
                // block requested by an earlier one in the same query.
                context.FindingShouldBlock();
            }
        }

        /// <summary>
        /// A protected rule and it's current mode.
        /// </summary>
        private class RuleMode
        {
            /// <summary>
            /// Gets the RuleId of the protected rule.
            /// </summary>
            public string RuleId { get; }

            /// <summary>
            /// Gets or sets the mode of the protected rule.
            /// </summary>
            public ProtectionMode Mode { get; set; }

            /// <summary>
            /// Initializes a new rule mode with the specified rule id.
            /// </summary>
            /// <param name="ruleId">A rule identifier.</param>
            public RuleMode(string ruleId)
            {
                RuleId = ruleId;
            }
        }

        /// <summary>
        /// Holds context required for a SQL injection.
        /// </summary>
        private class FindingsProcessingContext
        {
            /// <summary>
            /// Gets a value that determines whether or not the current request
            /// should be blocked.
            /// </summary>
            public bool ShouldBlock { get; private set; }

            /// <summary>
            /// Gets the current stack trace.
            /// </summary>
            public IReadOnlyList<ProtectionRuleSampleStackTraceElement> Stack { get; }

            /// <summary>
            /// Gets the current request data.
            /// </summary>
            public RequestData RequestContext { get; }

            /// <summary>
            /// Gets the assumed query.
            /// </summary>
            public string CommandText { get; }

            /// <summary>
            /// Initializes a new instance with the specified values.
            /// </summary>
            /// <param name="stack">The current stack trace.</param>
            /// <param name="requestContext">The current request data.</param>
            /// <param name="commandText">The assumed query.</param>
            public FindingsProcessingContext(IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, RequestData requestContext, string commandText)
            {
                // The stack is kept by reference and shared with every sample built from this
                // context.
                Stack = stack;
                RequestContext = requestContext;
                CommandText = commandText;
            }

            /// <summary>
            /// Sets <see cref="ShouldBlock"/> to true.
            /// </summary>
            public void FindingShouldBlock()
            {
                ShouldBlock = true;
            }
        }
    }
}
