/*
 * Runs semantic SQL analysis on each database query and applies four rules to the findings:
 * chaining, suspicious unions, dangerous functions and tautologies. Configure must run first; it
 * writes each rule's protection mode into the shared _ruleModes entries, and until it runs
 * OnDatabaseQueryIssued returns at once. For each query, a per-query FindingsProcessingContext
 * carries the stack trace, request and command text through the exclusion checks and
 * ProcessFinding. The context also collects a block flag, which is turned into an
 * AttackBlockedException only after every finding has been recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Interop.RuleModeEvaluator;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Interop;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
	public class SemanticSqlRulesProcessor: ISemanticSqlRulesProcessor
	{
		public SemanticSqlRulesProcessor(
			IThreadDataContainer threadDataContainer,
			IProtectSampleRecorder sampleRecorder,
			IRuleExclusionManager ruleExclusionManager,
			ISemanticSqlAnalyzer semanticSqlAnalyzer,
			Shared.IStackTraceProvider stackTraceProvider,
			IProtectRuleModeEvaluator ruleModeEvaluator,
			IProtectDataSanitizer protectDataSanitizer )
		{
			_threadDataContainer = threadDataContainer;
			_sampleRecorder = sampleRecorder;
			_ruleExclusionManager = ruleExclusionManager;
			_semanticSqlAnalyzer = semanticSqlAnalyzer;
			_stackTraceProvider = stackTraceProvider;
			_ruleModeEvaluator = ruleModeEvaluator;
			_protectDataSanitizer = protectDataSanitizer;
		}
		
		/// <summary>
		/// Looks up each rule's mode by its configuration key and rule id and stores it on the
		/// matching RuleMode entry. It then caches whether all four modes are OFF, so that later
		/// queries can skip every step.
		/// </summary>
		public void Configure()
		{
			var trackMode = _ruleModeEvaluator.GetMode( "protect.rules.sql-injection-semantic-chaining.mode", _ruleModes[ SemanticSqlFindingType.Chaining ].RuleId );
			_ruleModes[ SemanticSqlFindingType.Chaining ].Mode = trackMode;
			
			var unionMode = _ruleModeEvaluator.GetMode( "protect.rules.sql-injection-semantic-suspicious-unions.mode", _ruleModes[ SemanticSqlFindingType.SuspiciousUnion ].RuleId );
			_ruleModes[ SemanticSqlFindingType.SuspiciousUnion ].Mode = unionMode;

			var functionMode = _ruleModeEvaluator.GetMode( "protect.rules.sql-injection-semantic-dangerous-functions.mode", _ruleModes[ SemanticSqlFindingType.DangerousFunction ].RuleId );
			_ruleModes[ SemanticSqlFindingType.DangerousFunction ].Mode = functionMode;
			
			var tautologyMode = _ruleModeEvaluator.GetMode( "protect.rules.sql-injection-semantic-tautologies.mode", _ruleModes[ SemanticSqlFindingType.Tautology ].RuleId );
			_ruleModes[ SemanticSqlFindingType.Tautology ].Mode = tautologyMode;

			_allRulesDisabled = trackMode == ProtectionMode.OFF &&
								unionMode == ProtectionMode.OFF &&
								functionMode == ProtectionMode.OFF &&
								tautologyMode == ProtectionMode.OFF;
			
			// The lambda form means the list of enabled rules is only built when the logger
			// actually formats the debug message.
			Logger.Debug(() =>
			{
				var enabledRules = _ruleModes
					.Where( x => x.Value.Mode != ProtectionMode.OFF )
					.Select( x => $"{x.Value.RuleId} ({x.Value.Mode})" )
					.ToArray();
				
				return $"Semantic Sql Processor was configured: {enabledRules.Length} rules enabled - ({string.Join(", ", enabledRules)}).";
			});
			
			if ( _allRulesDisabled )
				Logger.Debug( "Semantic Sql Processor: All rules were detected to be disabled, all semantic SQL processing will be suppressed." );

			// Set last, so queries arriving before configuration finishes keep being skipped by
			// the guard in OnDatabaseQueryIssued.
			_configured = true;
		}

		/// <summary>
		/// Entry point for each issued query. It either returns, records samples for the findings,
		/// or throws AttackBlockedException when at least one recorded finding ran in a blocking
		/// mode.
		/// </summary>
		public void OnDatabaseQueryIssued( DatabaseType dbType, string commandText )
		{
			if ( !_configured || _allRulesDisabled || string.IsNullOrEmpty( commandText ) )
				return;
			
			var threadData = _threadDataContainer.ThreadData;

			// The stack trace is generated once per query and reused for every exclusion check and
			// every recorded sample.
			var context = new FindingsProcessingContext( _stackTraceProvider.GenerateProtectStackTrace(), threadData.Request, commandText );
			
			// As an optimization, we can check to see if all of the rules are disabled and skip the analysis step.
			//  It's possible, though considered a corner case, that protections are enabled but no rules are; so it is checked for.
			var ignoredRules = new HashSet<string>();
			// A rule is ignored when its mode is OFF or the exclusion manager excludes it for this
			// request and stack. For example, chaining OFF plus the other three excluded gives a
			// count of 4, which equals _ruleModes.Count, so the analyzer is never called.
			foreach ( var ruleMode in _ruleModes.Values )
			{
				if ( IgnoreRule( context, ruleMode.RuleId, ruleMode.Mode ) )
					ignoredRules.Add( ruleMode.RuleId );
			}

			if ( ignoredRules.Count == _ruleModes.Count )
			{
				Logger.Trace("All rules have declared an apathy towards this database query, semantic analysis will be unconditionally ignored.");
				return;
			}
			
			// The analyzer reports all finding types. Filtering by ignored rules happens
			// afterwards, per finding.
			var (status, findings) = _semanticSqlAnalyzer.Walk( commandText, dbType );
			
			// An unknown dialect is treated as expected and is only traced, unlike other failures,
			// which are warned about below.
			if ( status == SemanticSqlAnalysisStatus.DialectUnknown )
			{
				Logger.Trace( () => $"Unsupported/unknown dialect {dbType} was detected." );
				return;
			}

			if ( status != SemanticSqlAnalysisStatus.Success )
			{
				Logger.Warn( $"A non-success status of '{status}' occurred while processing query of assumed type {dbType}. "
							+ "Context will be logged to TRACE." );
				Logger.Debug(() => $"During processing of query, the erring input was '{commandText}'." );
				return;
			}

			if ( findings.Count <= 0 ) return;

			Logger.Trace( () => $"Processing {findings.Count} semantic SQL findings" + $" for {dbType} query: '{commandText}'." );
			
			foreach ( var finding in findings )
			{
				// The dictionary indexer throws if the analyzer returns a finding type other than
				// the four keys in _ruleModes.
				var ruleMode = _ruleModes[ finding.Type ];

				if ( ignoredRules.Contains( ruleMode.RuleId ) )
					continue;

				// A fresh ProtectInfo is created from the thread data for each finding passed to
				// the recorder.
				ProcessFinding( finding, context, ProtectInfo.Create( threadData ), ruleMode.RuleId, ruleMode.Mode );
			}
			
			// The block is raised after the loop, so a blocking finding does not stop later
			// findings from being recorded.
			if ( context.ShouldBlock )
				throw new AttackBlockedException( "SQL injection detected." );
		}

		/// <summary>
		/// Returns true when the rule is OFF or excluded. The exclusion lookup is skipped for OFF
		/// rules.
		/// </summary>
		private bool IgnoreRule( FindingsProcessingContext context, string ruleId, ProtectionMode mode )
		{
			if ( mode == ProtectionMode.OFF ) 
				return true;
			
			var threadData = _threadDataContainer.ThreadData;
			if ( _ruleExclusionManager.IsExcluded(  ruleId, threadData.Request, threadData.RequestActivity, context.Stack ) )
				return true;

			return false;
		}

		/// <summary>
		/// Records one sample for a finding. Both BLOCK and BLOCK_AT_PERIMETER count as blocking;
		/// any other non-OFF mode is recorded as PROBED.
		/// </summary>
		private void ProcessFinding( SemanticSqlFinding finding, FindingsProcessingContext context, ProtectInfo protectInfo, 
									string ruleId, ProtectionMode mode )
		{
			Logger.Trace( () => $"A {finding.Type} was detected: " +
								$"'{finding.Context.Text}' ({finding.Context.Interval.Start}, {finding.Context.Interval.End})." );

			var shouldBlock = mode == ProtectionMode.BLOCK_AT_PERIMETER || mode == ProtectionMode.BLOCK;
			// The details carry the whole query plus the finding's interval bounds, narrowed to
			// int, so the flagged span can be located within Query.
			var details = new SqlInjectionSemanticDetailsDTM
			{
				Query = context.CommandText,
				Start = ( int ) finding.Context.Interval.Start,
				End = ( int ) finding.Context.Interval.End,
			};

			var timestamp = DateTime.UtcNow;
			// The details are sanitized and serialized first, then embedded as raw JSON. The
			// sample's input is the whole command text, of type UNKNOWN, and is marked effective
			// only when not blocked.
			var protectSample = new ProtectRuleSampleDTM
			{
				Details = new Newtonsoft.Json.Linq.JRaw( JsonUtil.SerializeObject( _protectDataSanitizer.SanitizeDetails( details ) ) ),
				Blocked = shouldBlock,
				Stack = context.Stack,
				Input = new UserInputDTM
				{
					Applicable = true,
					Effective = !shouldBlock,
					ConfirmedAttack = false,
					Type = UserInputType.UNKNOWN,
					Value = context.CommandText,
					Time = timestamp,
				},
				Timestamp = new ProtectRuleSampleTimestamp( timestamp ),
			};

			var ruleAttackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.PROBED;
			
			_sampleRecorder.RecordSample( protectInfo, ruleId, protectSample, ruleAttackResult, true );

			// Only sets the shared flag; the exception itself is thrown by OnDatabaseQueryIssued.
			if ( shouldBlock )
				context.FindingShouldBlock();
		}
		
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger( "SemanticSqlRulesProcessor" );
		
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IRuleExclusionManager _ruleExclusionManager;
		private readonly ISemanticSqlAnalyzer _semanticSqlAnalyzer;
		private readonly Shared.IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;
		
		/// <summary>
		/// Both are written by Configure and read on every query without locking.
		/// </summary>
		private bool _configured;
		private bool _allRulesDisabled;
		
		/// <summary>
		/// The dictionary reference is read-only, but its RuleMode values are mutable, which is how
		/// Configure stores modes. Its four keys are the only finding types the processor can
		/// handle.
		/// </summary>
		private readonly IReadOnlyDictionary< SemanticSqlFindingType, RuleMode > _ruleModes
			= new Dictionary< SemanticSqlFindingType, RuleMode >
			{
				{ SemanticSqlFindingType.Chaining, new RuleMode( "sql-injection-semantic-chaining" ) },
				{ SemanticSqlFindingType.SuspiciousUnion, new RuleMode( "sql-injection-semantic-suspicious-unions" ) },
				{ SemanticSqlFindingType.DangerousFunction, new RuleMode( "sql-injection-semantic-dangerous-functions" ) },
				{ SemanticSqlFindingType.Tautology, new RuleMode( "sql-injection-semantic-tautologies" ) },
			};

		/// <summary>
		/// Pairs a fixed rule id with the mode assigned by Configure.
		/// </summary>
		private class RuleMode
		{
			public string RuleId { get; }
			public ProtectionMode Mode { get; set; }

			public RuleMode( string ruleId )
			{
				RuleId = ruleId;
			}
		}

		/// <summary>
		/// Created per query. ShouldBlock only ever changes from false to true, so one blocking
		/// finding is enough to block the query.
		/// </summary>
		private class FindingsProcessingContext
		{
			public bool ShouldBlock { get; private set; }
			public IReadOnlyList< ProtectionRuleSampleStackTraceElement > Stack { get; }
			public RequestData RequestContext { get; }
			public string CommandText { get; }

			public FindingsProcessingContext( 
				IReadOnlyList< ProtectionRuleSampleStackTraceElement > stack, RequestData requestContext, string commandText )
			{
				Stack = stack;
				RequestContext = requestContext;
				CommandText = commandText;
			}
			
			public void FindingShouldBlock()
			{
				ShouldBlock = true;
			}
		}
	}

}
