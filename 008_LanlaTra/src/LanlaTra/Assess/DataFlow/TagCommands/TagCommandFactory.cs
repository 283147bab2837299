/*
 * Maps a data flow rule's command to the tag command that carries out that command's tag
 * propagation. Most commands are served by one instance per factory, created when the factory is
 * built and handed out for every matching rule. KEEP, EXPAND, BUILD_ABSOLUTE and the control
 * commands get a new object on each call, because they are built from that rule's sources, target
 * or tags. CONCAT picks between two shared instances by the rule's first parameter type. Unknown
 * commands, and control commands on rules that are not ControlRule, are logged and fall back to
 * the shared do-nothing command, so Create never returns null from its own code.
 */
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.TagCommands.JoinCommands;
using LanlaTra.Policy;
using LanlaTra.Policy.Dataflow;
using NLog;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Creates tag commands based on NS Assess data flow rules.
    /// </summary>
    public class TagCommandFactory
    {
        /// <summary>
        /// Creates a new tag command instance from <paramref name="rule"/>. 
        /// </summary>
        /// <param name="rule">
        /// The rule for which to obtain a tag command instance.
        /// </param>
        /// <returns>
        /// A new tag command instance.
        /// </returns>
        public ITagCommand Create(DataFlowRule rule)
        {
            // Each case either returns a field of this factory or constructs a command from rule
            // data; only the break paths reach the fallback below.
            switch (rule.Command)
            {
                // Built per call because the command is given this rule's Sources, so two KEEP
                // rules with different sources get separate objects.
                case TagCommand.KEEP:
                    return new KeepTagCommand(rule.Sources);
                case TagCommand.APPEND:
                    return _appendCommand;
                case TagCommand.APPEND_SUBSET:
                    return _appendSubsetCommand;
                case TagCommand.CLEAR:
                    return _clearCommand;
                case TagCommand.CONCAT:
                    // This is an exact string comparison on the first parameter's type name. A
                    // rule whose first parameter is "System.String[]" gets the array concat
                    // command; any other first parameter type gets the plain concat command.
                    var isCommandArray = rule.SigInfo.ParameterTypes[0] == "System.String[]";
                    return isCommandArray ? _concatArrayCommand : _concatCommand;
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
                    return _subsetZeroTagCommand;
                case TagCommand.SUBSET_ONE:
                    return _subsetOneTagCommand;
                case TagCommand.EXPAND:
                    return new ExpandTagCommand(rule.Sources);
                case TagCommand.EXPAND_SUBSET:
                    return _expandToSubsetCommand;
                case TagCommand.EXPAND_PAST_INDEX:
                    return _expandPastIndexCommand;
                // STRING_SPLIT shares the same do-nothing instance that is used as the fallback
                // for unrecognized commands.
                case TagCommand.STRING_SPLIT:
                    return _doNothingCommand;
                case TagCommand.SOURCE:
                    return _sourceCommand;
                case TagCommand.SB_SET_LENGTH:
                    return _sbSetLengthCommand;
                // Both labels share one body. Only a ControlRule supplies the Tags that the
                // control command needs; any other rule type logs two errors and breaks to the
                // fallback.
                case TagCommand.CONTROL_SANITIZER:
                case TagCommand.CONTROL_VALIDATOR:
                    if (rule is ControlRule controlRule)
                    {
                        // A new control command is created per rule, from its sources, target and
                        // tags.
                        return new ControlTagCommand(rule.Sources, rule.Target, controlRule.Tags);
                    }
                    Logger.Error($"TagCommand '{rule.Command}' specified for non-security-control rule (not a `tagger` in policy) with signature:{rule.MethodSignature}");
                    Logger.Error($"Unrecognized TagCommand:{rule.Command} for rule sig:{rule.MethodSignature}.");
                    break;
                case TagCommand.RANGE_SUBSET:
                    return _rangeSubsetTagCommand;
                case TagCommand.INDEX:
                    return _indexTagCommand;
                case TagCommand.BUILD_ABSOLUTE:
                    return new BuildAbsoluteTagCommand(rule.Sources);
                // An enum value with no case here is logged with the rule's signature rather than
                // thrown, so processing of the remaining rules can continue.
                default:
                    Logger.Error($"Unrecognized TagCommand:{rule.Command} for rule sig:{rule.MethodSignature}.");
                    break;
            }
            // Reached only through a break, from the control-command mismatch or the default case.
            return _doNothingCommand;
        }

        /// <summary>
        /// Static, so every factory instance writes through the same named logger.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("TagCommandFactory");

        /// <summary>
        /// Declared apart from the other shared commands because it cannot be set in a field
        /// initializer. It needs the constructor's assess context, and being readonly it can only
        /// be assigned in the constructor.
        /// </summary>
        private readonly ITagCommand
            _clearCommand;

        /// <summary>
        /// Created once per factory. Every Create call for the same command on this factory returns
        /// the same object, so any state such a command keeps is shared by all rules that map to
        /// it.
        /// </summary>
        private readonly ITagCommand
            _doNothingCommand = new DoNothingTagCommand(),
            _appendCommand = new AppendTagCommand(),
            _appendSubsetCommand = new AppendSubsetTagCommand(),
            _concatArrayCommand = new ConcatArrayTagCommand(),
            _concatCommand = new ConcatTagCommand(),
            _copyToCommand = new CopyToTagCommand(),
            _expandToSubsetCommand = new ExpandToSubsetTagCommand(),
            _expandPastIndexCommand = new ExpandPastIndexTagCommand(),
            _insertCommand = new InsertTagCommand(),
            _insertRepeatCommand = new InsertRepeatTagCommand(),
            _insertSubsetCommand = new InsertSubsetTagCommand(),
            _joinCommand = new JoinTagCommand(),
            _joinCommaCommand = new JoinCommaTagCommand(),
            _joinSubsetCommand = new JoinSubsetTagCommand(),
            _mapPathCommand = new MapPathTagCommand(),
            _offsetCommand = new OffsetTagCommand(),
            _padLeftCommand = new PadLeftCommand(),
            _pathCombineCommand = new PathCombineTagCommand(),
            _removeCommand = new RemoveTagCommand(),
            _replaceCharCommand = new ReplaceCharTagCommand(),
            _replaceStringCommand = new ReplaceStringTagCommand(),
            _replaceCharSbCommand = new ReplaceStringBuilderCharTagCommand(),
            _replaceStringSbCommand = new ReplaceStringBuilderStringTagCommand(),
            _sourceCommand = new SourceTagCommand(),
            _sbSetLengthCommand = new StringBuilderSetLengthCommand(),
            _subsetParameterZeroOneTagCommand = new SubsetParameterZeroOneTagCommand(),
            _subsetParameterZeroOneMetadataTagCommand = new SubsetParameterZeroOneMetadataTagCommand(),
            _subsetParameterOneTwoTagCommand = new SubsetParameterOneTwoTagCommand(),
            _subsetParameterOneTwoCustomTagCommand = new SubsetParameterOneTwoCustomTagCommand(),
            _subsetZeroTagCommand = new SubsetZeroTagCommand(),
            _subsetOneTagCommand = new SubsetOneTagCommand(),
            _rangeSubsetTagCommand = new RangeSubsetTagCommand(),
            _indexTagCommand = new IndexTagCommand();

        /// <summary>
        /// Initializes a new instance of <see cref="TagCommandFactory"/>.
        /// </summary>
        /// <param name="assessContext">
        /// The context of the Assess module.
        /// </param>
        public TagCommandFactory(IAssessContext assessContext)
        {
            // Assigned here rather than inline because field initializers cannot read constructor
            // parameters. All other shared commands are already initialized by the time this runs.
            _clearCommand = new ClearTagCommand(assessContext);
        }
    }
}
