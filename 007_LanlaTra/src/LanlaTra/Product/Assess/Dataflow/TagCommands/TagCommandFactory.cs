/*
 * Turns a DataFlowRule into the ITagCommand that computes tag ranges for its method, keyed on
 * rule.Command. Commands that take nothing from the rule are built once in the constructor and
 * shared by every matching rule, so they must not hold per-call state. Commands that need the
 * rule's Sources, Target, Tags or the thread data container are built fresh on each Create call.
 * When no command can be built, an error is logged and the shared do-nothing command is returned,
 * so Create never returns null.
 */
using System;
using NLog;
using DalteNo.Logs;
using LanlaTra.EndUser.Assess.IL;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands.JoinCommands;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
	public class TagCommandFactory
	{
		/// <summary>
		/// Static, so one logger serves every factory instance; it is used only on the error paths
		/// in Create.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TagCommandFactory));

		/// <summary>
		/// Kept only to pass to ClearTagCommand, the one command here that receives it.
		/// </summary>
		private readonly IThreadDataContainer _threadDataContainer;

		/// <summary>
		/// Returned for STRING_SPLIT and as the fallback at the end of Create, so even a bad rule
		/// still gets a usable command.
		/// </summary>
		private readonly ITagCommand _doNothingCommand;
		private readonly ITagCommand _appendCommand;
		private readonly ITagCommand _appendSubsetCommand;
		private readonly ITagCommand _appendMetadataCommand;
		private readonly ITagCommand _concatArrayCommand;
		private readonly ITagCommand _concatCommand;
		private readonly ITagCommand _copyToCommand;
		private readonly ITagCommand _expandToSubsetCommand;
		private readonly ITagCommand _expandPastIndexCommand;
		private readonly ITagCommand _insertCommand;
		private readonly ITagCommand _insertRepeatCommand;
		private readonly ITagCommand _insertSubsetCommand;
		private readonly ITagCommand _joinCommand;
		private readonly ITagCommand _joinCommaCommand;
		private readonly ITagCommand _joinSubsetCommand;
		private readonly ITagCommand _mapPathCommand;
		private readonly ITagCommand _offsetCommand;
		private readonly ITagCommand _padLeftCommand;
		private readonly ITagCommand _pathCombineCommand;
		private readonly ITagCommand _removeCommand;
		private readonly ITagCommand _replaceCharCommand;
		private readonly ITagCommand _replaceStringCommand;
		private readonly ITagCommand _replaceCharSbCommand;
		private readonly ITagCommand _replaceStringSbCommand;
		private readonly ITagCommand _sourceCommand;
		private readonly ITagCommand _sbSetLengthCommand;
		private readonly ITagCommand _subsetParameterZeroOneTagCommand;
		private readonly ITagCommand _subsetParameterZeroOneMetadataTagCommand;
		private readonly ITagCommand _subsetParameterOneTwoTagCommand;
		private readonly ITagCommand _subsetParameterOneTwoCustomTagCommand;
		private readonly ITagCommand _subsetOneTagCommand;
		private readonly ITagCommand _rangeSubsetTagCommand;
		private readonly ITagCommand _indexTagCommand;

		/// <summary>
		/// Each shared command is built once here and lives as long as the factory.
		/// </summary>
		public TagCommandFactory(IThreadDataContainer threadDataContainer)
		{
			_threadDataContainer = threadDataContainer;

			_doNothingCommand = new DoNothingTagCommand();
			_appendCommand = new AppendTagCommand();
			_appendSubsetCommand = new AppendSubsetTagCommand();
			_appendMetadataCommand = new AppendMetadataTagCommand();
			_concatArrayCommand = new ConcatArrayTagCommand();
			_concatCommand = new ConcatTagCommand();
			_copyToCommand = new CopyToTagCommand();
			_expandToSubsetCommand = new ExpandToSubsetTagCommand();
			_expandPastIndexCommand = new ExpandPastIndexTagCommand();
			_insertCommand = new InsertTagCommand();
			_insertRepeatCommand = new InsertRepeatTagCommand();
			_insertSubsetCommand = new InsertSubsetTagCommand();
			_joinCommand = new JoinTagCommand();
			_joinCommaCommand = new JoinCommaTagCommand();
			_joinSubsetCommand = new JoinSubsetTagCommand();
			_mapPathCommand = new MapPathTagCommand();
			_offsetCommand = new OffsetTagCommand();
			_padLeftCommand = new PadLeftCommand();
			_pathCombineCommand = new PathCombineTagCommand();
			_removeCommand = new RemoveTagCommand();
			_replaceCharCommand = new ReplaceCharTagCommand();
			_replaceStringCommand = new ReplaceStringTagCommand();
			_replaceCharSbCommand = new ReplaceStringBuilderCharTagCommand();
			_replaceStringSbCommand = new ReplaceStringBuilderStringTagCommand();
			_sourceCommand = new SourceTagCommand();
			_sbSetLengthCommand = new StringBuilderSetLengthCommand();
			_subsetParameterZeroOneTagCommand = new SubsetParameterZeroOneTagCommand();
			_subsetParameterZeroOneMetadataTagCommand = new SubsetParameterZeroOneMetadataTagCommand();
			_subsetParameterOneTwoTagCommand = new SubsetParameterOneTwoTagCommand();
			_subsetParameterOneTwoCustomTagCommand = new SubsetParameterOneTwoCustomTagCommand();
			_subsetOneTagCommand = new SubsetOneTagCommand();
			_rangeSubsetTagCommand = new RangeSubsetTagCommand();
			_indexTagCommand = new IndexTagCommand();
		}

		/// <summary>
		/// Some cases return a new object and others a shared one, so callers cannot rely on
		/// identity between returned commands.
		/// </summary>
		public ITagCommand Create(DataFlowRule rule)
		{
			switch (rule.Command)
			{
				case TagCommand.KEEP:
					// Built per rule because it captures rule.Sources.
					return new KeepTagCommand(rule.Sources);
				case TagCommand.APPEND:
					return _appendCommand;
				case TagCommand.APPEND_SUBSET:
					return _appendSubsetCommand;
				case TagCommand.APPEND_METADATA:
					return _appendMetadataCommand;
				case TagCommand.CLEAR:
					// Also built per rule, since it needs both the sources and the thread data
					// container.
					return new ClearTagCommand(_threadDataContainer, rule.Sources);
				case TagCommand.CONCAT:
					// The array form is chosen only when the first parameter type name is exactly
					// System.String[]. Every other signature, including other array types, gets
					// the plain concat command.
					return rule.SigInfo.ParameterTypes[0] == "System.String[]" ?
						_concatArrayCommand :
						_concatCommand;
				case TagCommand.COPY_TO:
					return _copyToCommand;
				case TagCommand.INSERT:
					return _insertCommand;
				case TagCommand.INSERT_REPEAT:
					return _insertRepeatCommand;
				case TagCommand.INSERT_SUBSET:
					return _insertSubsetCommand;
				case TagCommand.JOIN:
					return _joinCommand;
				case TagCommand.JOIN_COMMA:
					return _joinCommaCommand;
				case TagCommand.JOIN_PATH:
					return _pathCombineCommand;
				case TagCommand.JOIN_SUBARRAY:
					return _joinSubsetCommand;
				case TagCommand.MAP_PATH:
					return _mapPathCommand;
				case TagCommand.OFFSET:
					return _offsetCommand;
				case TagCommand.PAD_LEFT:
					return _padLeftCommand;
				case TagCommand.REMOVE:
					return _removeCommand;
				case TagCommand.REPLACE_CHAR:
					return _replaceCharCommand;
				case TagCommand.REPLACE_STRING:
					return _replaceStringCommand;
				case TagCommand.REPLACE_CHAR_SB:
					return _replaceCharSbCommand;
				case TagCommand.REPLACE_STRING_SB:
					return _replaceStringSbCommand;
				case TagCommand.SUBSET_01:
					return _subsetParameterZeroOneTagCommand;
				case TagCommand.SUBSET_01_METADATA:
					return _subsetParameterZeroOneMetadataTagCommand;
				case TagCommand.SUBSET_12:
					return _subsetParameterOneTwoTagCommand;
				case TagCommand.SUBSET_12_CUSTOM:
					return _subsetParameterOneTwoCustomTagCommand;
				case TagCommand.SUBSET_ZERO:
					// Built per rule, so whether it reads a parameter trace or the receiver's
					// trace follows this rule's Sources.
					return new SubsetZeroTagCommand(rule.Sources);
				case TagCommand.SUBSET_ONE:
					return _subsetOneTagCommand;
				case TagCommand.EXPAND:
					// Built per rule with the rule's sources, like the other commands here that
					// are not shared.
					return new ExpandTagCommand(rule.Sources);
				case TagCommand.EXPAND_SUBSET:
					return _expandToSubsetCommand;
				case TagCommand.EXPAND_PAST_INDEX:
					return _expandPastIndexCommand;
				case TagCommand.EXPAND_CONDITIONALLY:
					return new ExpandConditionallyTagCommand(rule.Sources);
				case TagCommand.STRING_SPLIT:
					// Split is mapped to the do-nothing command, so split results get no tags
					// through this factory.
					return _doNothingCommand;
				case TagCommand.SOURCE:
					return _sourceCommand;
				case TagCommand.SB_SET_LENGTH:
					return _sbSetLengthCommand;
				case TagCommand.CONTROL_SANITIZER:
					// Only a ControlRule carries the Tags the sanitizer adds. For any other rule
					// type the error is logged, and the break falls through to the fallback below,
					// so that rule logs two errors.
					if (rule is ControlRule controlSanatize)
					{
						return new SanitizerTagCommand(rule.Sources, rule.Target, controlSanatize.Tags);
					}
					else
					{
						Logger.Error(
							$"TagCommand '{rule.Command}' specified for non-security-control rule (not a `tagger` in policy) with signature:{rule.MethodSignature}");
					}
					break;
				case TagCommand.CONTROL_VALIDATOR:
					// Same as the sanitizer case: a fresh validator is built from the control
					// rule's sources, target and tags on each call.
					if (rule is ControlRule controlValidate)
					{
						return new ValidatorTagCommand(rule.Sources, rule.Target, controlValidate.Tags);
					}
					else
					{
						Logger.Error(
							$"TagCommand '{rule.Command}' specified for non-security-control rule (not a `tagger` in policy) with signature:{rule.MethodSignature}");
					}
					break;
				case TagCommand.RANGE_SUBSET:
					return _rangeSubsetTagCommand;
				case TagCommand.INDEX:
					return _indexTagCommand;
				case TagCommand.BUILD_ABSOLUTE:
					return new BuildAbsoluteTagCommand(rule.Sources);
			}

			// Reached for any command value not listed above, and after a control case breaks;
			// such rules get the shared do-nothing command.
			Logger.Error($"Unrecognized TagCommand:{rule.Command} for rule sig:{rule.MethodSignature}.");
			return _doNothingCommand;
		}
	}
}
