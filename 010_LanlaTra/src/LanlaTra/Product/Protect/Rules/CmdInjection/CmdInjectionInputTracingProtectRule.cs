/*
 * Detects command injection in three stages: EvaluateInput marks a request input as worth
 * watching, OnCommandExecuted checks each marked input against the command line being run, and
 * ProbeAnalysisEvaluation scores an input against signature patterns. Mode starts OFF, so each
 * stage does nothing until Configure sets a mode from configuration. Configure also decides
 * whether OnCommandExecuted uses AgentLib or the local tokenizer check. When a marked input
 * crosses a token boundary in the command, ReportInjection records a sample and, in blocking mode,
 * throws to stop the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Telrario.AgentLib;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using DalteNo.Serialization;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules.Evaluators;
using Environment = System.Environment;
using Newtonsoft.Json.Linq;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.Rules.CmdInjection {
	/// <summary>
	/// Protect rule for detecting Cmd Injection
	/// </summary>
	public class CmdInjectionInputTracingProtectRule : IInputTracingProtectRule, IConfigurableProtectRule, IProbeAnalysisProtectRule, ICmdInjectionProtectRule {
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger( nameof( CmdInjectionInputTracingProtectRule ) );

		/// <summary>
		/// Used only for pattern scoring in EvaluateDefiniteAttacksUsingPatterns;
		/// ConfigureSearchers pushes searcher settings into it.
		/// </summary>
		private readonly SignatureEvaluator _evaluator;
		private readonly IConfiguration _config;
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IRuleExclusionManager _ruleExclusionManager;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;
		private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
		/// <summary>
		/// Set only by Configure; it stays null unless the feature flag is on and the factory
		/// succeeds.
		/// </summary>
		private IProtectAgentLib? _protectAgentLib;
		/// <summary>
		/// Chosen once from the OS and called for each command string, so one tokenizer instance is
		/// built per check.
		/// </summary>
		private readonly Func<string, ICommandTokenizer> _commandTokenizerCreator;

		/// <summary>
		/// One shared instance is returned for every worth-watching input, holding a single filter
		/// match with score 0.
		/// </summary>
		private readonly InputEvaluation _worthWatchingV2Evaluation;
		private const string WorthWatchingV2Id = "CMDI-WORTH-WATCHING-V2";
		/// <summary>
		/// When this is true the compiler treats _protectAgentLib as non-null. Configure keeps that
		/// true by resetting the flag when AgentLib creation fails.
		/// </summary>
		[MemberNotNullWhen( true, nameof( _protectAgentLib ) )]
		private bool ShouldUseAgentLib { get; set; }

		public ProtectionMode Mode { get; private set; }
		public string Id => "cmd-injection";

		/// <summary>
		/// The pattern check needs a total score of at least 3 and a high-confidence signature
		/// match.
		/// </summary>
		public int DefiniteAttackThreshold => 3;
		public int WorthWatchingThreshold => 2;

		public CmdInjectionInputTracingProtectRule( 
			IConfiguration config, 
			IRuntimeUtil runtimeUtil, 
			IThreadDataContainer threadDataContainer, 
			IProtectSampleRecorder sampleRecorder, 
			IRuleExclusionManager ruleExclusionManager, 
			IProtectRuleModeEvaluator ruleModeEvaluator, 
			IProtectFeaturesEvaluator featuresEvaluator, 
			RegexFactory regexFactory, 
			IProtectDataSanitizer protectDataSanitizer, 
			IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory ) {
			_config = config;
			_evaluator = SignatureEvaluatorFactory.CreateForRule( this, config, featuresEvaluator, regexFactory );
			_threadDataContainer = threadDataContainer;
			// Windows commands are split by shell rules and other systems by bash rules, so token
			// starts follow the host's own shell.
			_commandTokenizerCreator = runtimeUtil.OsWindows
				? s => new WindowsShellCommandTokenizer( s )
				: s => new BashCommandTokenizer( s );
			_sampleRecorder = sampleRecorder;
			_ruleModeEvaluator = ruleModeEvaluator;
			_ruleExclusionManager = ruleExclusionManager;
			_protectDataSanitizer = protectDataSanitizer;
			_protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
			// OFF makes every entry point return early until Configure runs.
			Mode = ProtectionMode.OFF;

			_worthWatchingV2Evaluation = new InputEvaluation( EvaluationResult.WORTH_WATCHING );
			_worthWatchingV2Evaluation.AddFilterMatch( WorthWatchingV2Id, 0 );
		}



		public void Configure() {
			Mode = _ruleModeEvaluator.GetMode( "protect.rules.cmd-injection.mode", Id );

			// The flag only requests AgentLib. The fallback below can still turn it off.
			var enableAgentLib = _config.GetBoolValue( "agent.dotnet.feature_flags.enable_agent_lib" );
			ShouldUseAgentLib = enableAgentLib;
			if ( ShouldUseAgentLib ) {
				Logger.Trace( "Cmd Injection analysis configured to use AgentLib." );
				// If creation fails, the rule falls back to the tokenizer check, so
				// _protectAgentLib is never used while null.
				if ( !_protectAgentLibWrapperFactory.TryCreate( out _protectAgentLib ) ) {
					Logger.Warn( "Failed to create AgentLib. Cmd Injection analysis will use agent analysis." );
					ShouldUseAgentLib = false;
				}
			}
		}

		/// <summary>
		/// Configure searchers in our rule with their settings in the settings message
		/// </summary>
		/// <param name="searcherSettings"></param>
		public void ConfigureSearchers( ProtectSearcherSettings? searcherSettings ) {
			_evaluator.Configure( searcherSettings, false );
		}

		/// <summary>
		/// Any input type not listed returns false, including types added to the enum later.
		/// </summary>
		public bool AppliesToInputType( UserInputType inputType ) {
			switch ( inputType ) {
				case UserInputType.BODY:
				case UserInputType.COOKIE_VALUE:
				case UserInputType.HEADER:
				case UserInputType.PARAMETER_NAME:
				case UserInputType.PARAMETER_VALUE:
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

		public InputEvaluation? EvaluateInput( UserInputType inputType, string? inputName, string value, InputTraits traits )
		{
			if ( Mode == ProtectionMode.OFF )
				return null;

			// Only values that CmdiWorthWatchingChecker marks as worth watching are tracked. Any
			// other result drops the input.
			if ( CmdiWorthWatchingChecker.Evaluate( value, traits ) != EvaluationResult.WORTH_WATCHING )
				return null;

			return _worthWatchingV2Evaluation;
		}

		/// <summary>
		/// Analysis triggered on by an experimental probe
		/// </summary>
		public void OnCommandExecuted( string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack ) {
			if ( Mode == ProtectionMode.OFF ) {
				return;
			}

			// The command is checked only if it has a file name or arguments.
			if ( string.IsNullOrEmpty( fileName ) && string.IsNullOrEmpty( arguments ) ) {
				return; // no command or args, can't evaluate
			}

			Logger.Trace( () => Id + " evaluating cmd '" + fileName + "' with arguments '" + arguments + "'" );
			var threadData = _threadDataContainer.ThreadData;
			// Without a request there is nothing to check exclusions against and nothing to attach
			// a sample to.
			if ( threadData.Request == null ) {
				Logger.Warn( "No request context found during command evaluation" );
				return;
			}
			if ( _ruleExclusionManager.IsExcluded( Id, threadData.Request, threadData.RequestActivity, stack ) ) {
				return;
			}

			var protectContext = threadData.ProtectContext;
			if ( protectContext == null ) {
				Logger.Warn( "No RASP context found during command evaluation" );
				return;
			}

			// These are the inputs recorded for this rule's Id. With none, no input can appear in
			// the command.
			var inputs = protectContext.GetInputs( Id );
			if ( inputs.Count == 0 ) {
				return;
			}

			// The arguments are joined to the file name with one space. For example, "ls" with
			// "-la" gives "ls -la", and "ls" with " -la" also gives "ls -la" without a double
			// space.
			var fullCommand = fileName;
			if ( !string.IsNullOrEmpty( arguments ) ) {
				var padding = arguments.StartsWith( " ", StringComparison.Ordinal ) ? string.Empty : " ";
				fullCommand += padding + arguments;
			}
			if ( string.IsNullOrEmpty( fullCommand ) ) {
				return; // no command, can't evaluate
			}

			for ( var i = 0; i < inputs.Count; i++ ) {
				UserInputDTM input = inputs[i];

				if ( ShouldUseAgentLib ) {
					var inputValue = input.GetVector();

					// Uses the first case-insensitive occurrence, or -1 if absent. AgentLib
					// receives the position, the input length and the full command.
					var inputIndex = fullCommand.IndexOf( inputValue, StringComparison.OrdinalIgnoreCase );
					CheckCmdTextResult? result = _protectAgentLib.CheckCmdForCmdInjection( inputIndex, inputValue?.Length ?? 0, fullCommand );

					// A null result means AgentLib found no boundary violation for this input.
					if ( result is null ) {
						Logger.Trace( $"Cmd Injection processed by AgentLib in '{fullCommand}', '{inputValue}' at {inputIndex}. Result: <null>" );
						continue;
					}

					Logger.Trace(
						$"Cmd Injection detected by AgentLib in '{fullCommand}', matched '{inputValue}' at {inputIndex}. " +
						$"Token boundary violation at {result.BoundaryOverrunIndex} (InputBoundaryIndex: {result.InputBoundaryIndex})" );
				}
				else {
					if ( !CommandContainsInputWithBoundaryCrossing( fullCommand, input.GetVector() ) ) {
						continue;
					}
				}

				// In blocking mode ReportInjection throws, so any remaining inputs are not
				// checked.
				ReportInjection(
					ProtectInfo.Create( threadData ),
					input,
					fullCommand,
					stack );
			}
		}

		private bool CommandContainsInputWithBoundaryCrossing( string fullCommand, string inputValue ) {
			if ( inputValue == null ) {
				return false;
			}

			var startIndex = fullCommand.IndexOf( inputValue, StringComparison.OrdinalIgnoreCase );
			if ( startIndex >= 0 ) {
				var commandTokenization = _commandTokenizerCreator( fullCommand );
				var tokenIndices = commandTokenization.Tokenize();

				// Holds the last token start at or before the input's start; the input's extent is
				// measured from startIndex.
				var stringDelimitersStartAt = 0;
				// The loop reads the indices in list order and stops at the first one past the
				// input. This is correct only if the tokenizer returns starts in ascending order.
				for ( var i = 0; i < tokenIndices.Count; i++ ) {
					var tokenIndex = tokenIndices[i];
					// A token that starts at or before the input starts the token holding the
					// input, so it does not cross a boundary.
					if ( tokenIndex <= startIndex ) {
						stringDelimitersStartAt = tokenIndex;
						continue;
					}
					else if ( tokenIndex >= startIndex + inputValue.Length ) {
						return false; // If we get to here without violating the boundary, the attack is not in this command
					}
					else {
						Logger.Trace( $"Cmd Injection detected in '{fullCommand}', matched '{inputValue}' at {startIndex}. Token boundary violation at {tokenIndex}" );
						return true; // Detected Cmd injection!
					}
				}

				return false;
			}

			return false;
		}

		public InputEvaluation? ProbeAnalysisEvaluation( UserInputDTM input, HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack ) {
			// Null and empty values are skipped before pattern scoring.
			if ( Mode == ProtectionMode.OFF || input.Value == null || input.Value == string.Empty ) {
				return null; // no input, can't evaluate
			}

			return EvaluateDefiniteAttacksUsingPatterns( input.Value );
		}

		public InputEvaluation? EvaluateDefiniteAttacksUsingPatterns( string? value ) {
			var result = _evaluator.Evaluate( value, true );
			if ( result == null ) {
				return null;
			}

			// Both conditions must hold. A score of 4 without a high-confidence signature returns
			// null, and so does a high-confidence match scoring 2.
			if ( result.TotalScore >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature ) {
				var evaluation = new InputEvaluation( EvaluationResult.MATCHED_ATTACK_SIGNATURE );
				ProtectHelper.AddFiltersFromResult( evaluation, result );
				return evaluation;
			}

			return null;
		}

		private void ReportInjection(
			ProtectInfo protectInfo,
			UserInputDTM input,
			string fullCommand, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack ) {
			// Read once so that the sample's Blocked flag, the attack result and the throw all
			// agree.
			var blockInBlockingMode = ProtectHelper.IsInBlockingMode( this );

			var sample = BuildReport( fullCommand, input, blockInBlockingMode, stack );
			_sampleRecorder.RecordSample(
				protectInfo,
				Id,
				sample,
				blockInBlockingMode ? RuleAttackResult.Blocked : RuleAttackResult.Exploited,
				true );

			if ( blockInBlockingMode ) {
				// The exception is thrown after recording, so a sample is stored for blocked
				// attacks too.
				throw new AttackBlockedException( "Command injection detected by " + Id );
			}
		}

		private ProtectRuleSampleDTM BuildReport( string fullCommand, UserInputDTM input, bool shouldBlock, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack ) {
			// The end index is exclusive. For "ls; rm x" with value "; rm x", the start is 2 and
			// the end is 8.
			var startIndex = fullCommand.IndexOf( input.Value, StringComparison.OrdinalIgnoreCase );
			var endIndex = startIndex + input.Value?.Length;
			var details = new CmdInjectionDetailsDTM( fullCommand ) {
				StartIndex = startIndex,
				EndIndex = endIndex.GetValueOrDefault(),
				Input = input
			};

			// The details are sanitized before being serialized to JSON and embedded raw. The
			// timestamp comes from the input's time, not from when the command ran.
			return new ProtectRuleSampleDTM {
				Details = new JRaw( JsonUtil.SerializeObject( _protectDataSanitizer.SanitizeDetails( details ) ) ),
				Blocked = shouldBlock,
				Stack = stack,
				Input = input,
				Timestamp = new ProtectRuleSampleTimestamp( input.Time )
			};
		}
	}
}
