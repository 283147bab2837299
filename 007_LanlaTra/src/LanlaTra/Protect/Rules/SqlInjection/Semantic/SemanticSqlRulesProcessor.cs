/*
 * Checks each database query against four semantic SQL injection rules, recording a sample per
 * finding and blocking when a rule's mode says so. Configure must run first: it reads a protection
 * mode for every rule and notes whether all are off, and until it has run every query is skipped.
 * For each query, OnDatabaseQueryIssued builds one shared context holding the stack, the current
 * request and the query text. It then sets aside rules that are off or excluded by code or URL,
 * runs the analyzer, and hands each finding of a remaining rule to ProcessFinding. Blocking is
 * deferred: findings only mark the context, and the exception is thrown after every finding has
 * been recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic
{
    public class SemanticSqlRulesProcessor : ISemanticSqlRulesProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SemanticSqlRulesProcessor));

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly ISemanticSqlAnalyzer _semanticSqlAnalyzer;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        /// <summary>
        /// Stays false until Configure has finished; while false, OnDatabaseQueryIssued returns
        /// before doing any work.
        /// </summary>
        private bool _configured;

        /// <summary>
        /// True only when all four rule modes are OFF, letting each query return before a stack
        /// trace is captured or the analyzer runs.
        /// </summary>
        private bool _allRulesDisabled;

        /// <summary>
        /// The rule id is fixed at construction, but Mode is written by Configure, so it holds the
        /// enum's default value until Configure has run.
        /// </summary>
        private class RuleMode
        {
            public string RuleId { get; }
            public ProtectionMode Mode { get; set; }

            public RuleMode(string ruleId)
            {
                RuleId = ruleId;
            }
        }

        /// <summary>
        /// The read-only dictionary type prevents adding or removing entries, but each RuleMode's
        /// Mode is still mutated in place by Configure. Findings are looked up here by their type,
        /// so this map must hold an entry for every finding type the analyzer returns.
        /// </summary>
        private readonly IReadOnlyDictionary<SemanticSqlFindingType, RuleMode> _ruleModes = new Dictionary<SemanticSqlFindingType, RuleMode>
        {
            { SemanticSqlFindingType.Chaining,        new RuleMode("sql-injection-semantic-chaining")         },
            { SemanticSqlFindingType.SuspiciousUnion, new RuleMode("sql-injection-semantic-suspicious-unions") },
            { SemanticSqlFindingType.DangerousFunction, new RuleMode("sql-injection-semantic-dangerous-functions") },
            { SemanticSqlFindingType.Tautology,       new RuleMode("sql-injection-semantic-tautologies")      }
        };

        public SemanticSqlRulesProcessor(IRequestContext requestContext,
                                         IProtectSampleRecorder sampleRecorder,
                                         IExclusionManager exclusionManager,
                                         [NotNull] ISemanticSqlAnalyzer semanticSqlAnalyzer,
                                         IStackTraceProvider stackTraceProvider,
                                         IProtectRuleModeEvaluator ruleModeEvaluator,
                                         IProtectDataSanitizer protectDataSanitizer)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _semanticSqlAnalyzer = semanticSqlAnalyzer;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
        }

        /// <summary>
        /// Configures this object for use, in particular initializing state based on whether rules in relation
        /// to this object are disabled.
        /// </summary>
        public void Configure()
        {
            // Perform rule mode discovery
            var chainingRuleMode         = _ruleModeEvaluator.GetMode("protect.rules.sql-injection-semantic-chaining.mode",          _ruleModes[SemanticSqlFindingType.Chaining       ].RuleId);
            // Each call passes a setting key and the rule id of the same rule; the key and the id
            // must stay in step with the map above.
            var suspiciousUnionRuleMode  = _ruleModeEvaluator.GetMode("protect.rules.sql-injection-semantic-suspicious-unions.mode", _ruleModes[SemanticSqlFindingType.SuspiciousUnion].RuleId);
            var dangerousFunctionRuleMode= _ruleModeEvaluator.GetMode("protect.rules.sql-injection-semantic-dangerous-functions.mode", _ruleModes[SemanticSqlFindingType.DangerousFunction].RuleId);
            var tautologyRuleMode        = _ruleModeEvaluator.GetMode("protect.rules.sql-injection-semantic-tautologies.mode",        _ruleModes[SemanticSqlFindingType.Tautology      ].RuleId);

            // Assign rule modes of candidates
            _ruleModes[SemanticSqlFindingType.Chaining       ].Mode = chainingRuleMode;
            // These assignments go through the shared RuleMode instances, so the modes are visible
            // to every later lookup in OnDatabaseQueryIssued.
            _ruleModes[SemanticSqlFindingType.SuspiciousUnion].Mode = suspiciousUnionRuleMode;
            _ruleModes[SemanticSqlFindingType.DangerousFunction].Mode = dangerousFunctionRuleMode;
            _ruleModes[SemanticSqlFindingType.Tautology      ].Mode = tautologyRuleMode;

            // Detect if all rules are disabled - this allows us to short circuit
            _allRulesDisabled =
                chainingRuleMode        == ProtectionMode.OFF &&
                suspiciousUnionRuleMode == ProtectionMode.OFF &&
                dangerousFunctionRuleMode == ProtectionMode.OFF &&
                tautologyRuleMode       == ProtectionMode.OFF;

            // Mark ourselves as configured
            Logger.Debug(() =>
            {
                // Built inside a delegate passed to the logger; lists only the rules whose mode is
                // not OFF, with each mode.
                var nonOff = _ruleModes.Where(x => x.Value.Mode != ProtectionMode.OFF).ToArray();
                return $"Semantic Sql Processor was configured: {nonOff.Length} rules enabled - ({string.Join(", ", nonOff.Select(x => $"{x.Value.RuleId} ({x.Value.Mode})"))}).";
            });

            if (_allRulesDisabled)
            {
                Logger.Debug($"Semantic Sql Processor: All rules were detected to be disabled, all semantic SQL processing will be suppressed.");
            }

            // Set only after the modes and the all-off flag are in place.
            _configured = true;
        }

        /// <inheritdoc />
        public void OnDatabaseQueryIssued(DatabaseType dbType, string commandText)
        {
            // short-circuit
            if (!_configured || _allRulesDisabled || commandText == null || string.IsNullOrEmpty(commandText)) return;
            
            // The stack is captured once here, so the same stack serves both the code-exclusion
            // check and every sample recorded for this query. The request may be null when the
            // query runs outside a request.
            var context = new FindingsProcessingContext(_stackTraceProvider.GenerateProtectStackTrace(),
                                                        _requestContext.Current,
                                                        commandText);

            // Compute set of ignored rules
            var ignoredRules = new HashSet<string>();

            // Ignoring is decided per rule before any analysis. For example, if chaining is
            // excluded by URL and the other three rules are OFF, all four ids land in the set and
            // the query is never walked.
            foreach (var ruleMode in _ruleModes.Values)
            {
                if (IgnoreRule(context, ruleMode.RuleId, ruleMode.Mode))
                {
                    ignoredRules.Add(ruleMode.RuleId);
                }
            }

            // All rules ignored

            if (ignoredRules.Count == _ruleModes.Count)
            {
                Logger.Trace("All rules have declared an apathy towards this database query, semantic analysis will be unconditionally ignored.");
                return;
            }

            // Extract semantic findings

            var (status, findings) = _semanticSqlAnalyzer.Walk(commandText, dbType);

            // Only Success goes on to finding processing; an unknown dialect or any other status
            // ends the call without blocking.
            switch (status)
            {
                // query is unknown or (?) unsupported, only way to get here is unrecognized
                case SemanticSqlAnalysisStatus.DialectUnknown:
                    Logger.Trace(() => $"Unsupported/unknown dialect {dbType} was detected.");
                    return;
                case SemanticSqlAnalysisStatus.Success:
                    break;
                default:
                    // The warning leaves out the query text, which is written only at debug level
                    // in the next line.
                    Logger.Warn($"A non-success status of '{status}' occurred while processing query of assumed type {dbType}. " + //
                                "Context will be logged to TRACE.");
                    Logger.Debug(() => $"During processing of query, the erring input was '{commandText}'.");
                    return;
            }

            if (findings.Count > 0)
            {
                Logger.Trace(() => $"Processing {findings.Count} semantic SQL findings" +
                                   $" for {dbType} query: '{commandText}'.");

                foreach (var finding in findings)
                {
                    // Several findings of the same type share one rule, and each one is processed
                    // and recorded separately.
                    var ruleMode = _ruleModes[finding.Type];

                    // ignored by code
                    if (!ignoredRules.Contains(ruleMode.RuleId))
                    {
                        // ProcessFinding may mark the context for blocking but never throws for a
                        // finding, so the loop always visits every finding.
                        ProcessFinding(finding, context, ruleMode.RuleId, ruleMode.Mode);
                    }
                }

                // Checked only after the loop, so every finding's sample is recorded before the
                // exception. For example, a tautology found in BLOCK mode and a chaining finding
                // in a non-blocking mode both record samples, and then the query is blocked.
                if (context.ShouldBlock)
                {
                    throw new AttackBlockedException("SQL injection detected.");
                }
            }
        }

        /// <summary>
        /// Determines whether the given rule mode should not be applied given some findings processing context
        /// and whether the rule has been disabled by excluded code or by url matching.
        /// </summary>
        /// <param name="context">the current query processing context</param>
        /// <param name="ruleId">the sase semantic rule corresponding to the finding</param>
        /// <param name="mode">whether or not the ruleId is disabled altogether from registration at config processing time</param>
        /// <returns>true if the rule should be ignored</returns>
        private bool IgnoreRule(FindingsProcessingContext context, string ruleId, ProtectionMode mode)
        {
            // OFF is checked first, so the exclusion manager is never consulted for a rule that is
            // off.
            if (mode == ProtectionMode.OFF) return true;

            // HasCodeExclusions guards the stack comparison, which runs only when protect code
            // exclusions exist.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, ruleId, context.Stack))
            {
                Logger.Debug(() => $"Finding for rule '{ruleId}' was ignored by code exclusion.");
                return true;
            }

            // Without a request there is no URL to match, so such queries are filtered only by
            // mode and code exclusions.
            if (context.RequestContext != null &&
                _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, ruleId, context.RequestContext.Uri))
            {
                Logger.Debug(() => $"Finding for rule '{ruleId}' to '{context.RequestContext.Uri}' was ignored by url exclusion.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Processes a given semantic SQL finding with respect to some request context by potentially recording
        /// a protect sample and by arming the context with a flag indicating a finding was found.
        /// </summary>
        /// <param name="finding">the finding itself</param>
        /// <param name="context">the context in which this finding is occurring</param>
        /// <param name="ruleId">the corresponding rule to the finding</param>
        /// <param name="mode">the given protect mode (i.e., block, report, ...)</param>
        private void ProcessFinding(SemanticSqlFinding finding, FindingsProcessingContext context, string ruleId, ProtectionMode mode)
        {
            Logger.Trace(()=>$"A {finding.Type} was detected: " +
                             $"'{finding.Context.Text}' ({finding.Context.Interval.Start}, {finding.Context.Interval.End}).");

            // BLOCK and BLOCK_AT_PERIMETER both count as blocking; any other mode reaching here
            // records the finding as exploited without blocking.
            var blocked = mode == ProtectionMode.BLOCK || mode == ProtectionMode.BLOCK_AT_PERIMETER;

            // The finding's interval bounds are cast to int and stored alongside the full query
            // text.
            var details = new SqlInjectionSemanticDetailsDTM
            {
                Query = context.CommandText,
                Start = (int) finding.Context.Interval.Start,
                End   = (int) finding.Context.Interval.End
            };

            // One timestamp is shared by the input's Time and the sample's Timestamp, so both
            // carry the same instant.
            var timestamp = DateTime.UtcNow;

            // The details are sanitized, serialized and embedded as raw JSON. Effective is the
            // inverse of Blocked, and the input value is the whole query with an UNKNOWN input
            // type.
            var protectRuleSample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details))),
                Blocked = blocked,
                Stack   = context.Stack,
                Input   = new UserInputDTM
                {
                    Applicable      = true,
                    Effective       = !blocked,
                    ConfirmedAttack = false,
                    Type            = UserInputType.UNKNOWN,
                    Value           = context.CommandText,
                    Time            = timestamp
                },
                Timestamp = new ProtectRuleSampleTimestamp(timestamp)
            };

            // Mirrors the blocked flag: a blocking mode gives BLOCKED, otherwise EXPLOITED.
            var ruleAttackResult = blocked? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;

            // The request passed here may be null, as with queries outside a request.
            _sampleRecorder.RecordSample(context.RequestContext, ruleId, protectRuleSample, ruleAttackResult, store: true);

            // Non-blocking findings stop after recording; only blocking ones mark the context.
            if (!blocked) return;
            context.FindingShouldBlock();
        }

        /// <summary>
        /// Holds processing state for call-to-callee procedure of SemanticSqlRulesProcessor::OnDatabaseQueryIssued.
        /// </summary>
        private class FindingsProcessingContext
        {
            public IReadOnlyList<ProtectionRuleSampleStackTraceElement> Stack { get; }

            /// <summary>
            /// May be null.
            /// </summary>
            public RequestData RequestContext { get; }

            public string CommandText { get; }

            /// <summary>
            /// Only ever moves from false to true, so one blocking finding is enough to block the
            /// whole query.
            /// </summary>
            public bool ShouldBlock { get; private set; }

            public FindingsProcessingContext(IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
                                             RequestData requestContext,
                                             string commandText)
            {
                Stack = stack;
                RequestContext = requestContext;
                CommandText = commandText;
            }

            /// <summary>
            /// Arms the block findings flag, but does not perform the blocking (deferred).
            /// </summary>
            public void FindingShouldBlock()
            {
                // Sets the flag without throwing; the caller checks it after all findings are
                // handled.
                ShouldBlock = true;
            }
        }
    }
}
