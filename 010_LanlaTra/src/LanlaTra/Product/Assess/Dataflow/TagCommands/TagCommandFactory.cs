/*
 * Turns a DataflowRule into the ITagCommand that computes tag ranges for it, chosen by the rule's
 * Command value. Commands that take no constructor arguments are built once with the factory, and
 * the same instance is returned for every rule that maps to them. Commands that need the rule's
 * Sources, Target or Tags, or the thread data container, are built new on each call. Commands the
 * switch does not match, and control commands on rules that are not a ControlRule, are logged as
 * errors and get the shared do-nothing command, so Create never returns null.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// A TagCommandFactory takes a DataflowRule and returns the appropriate instance
    /// of ITagCommand to be used by the DataflowPropagator for all non-source/sink
    /// rules. The propagator will not use the factory for special source/sink rules.
    /// 
    /// Also contains the set of TagCommands that do not require state information
    /// and may be reused by all rules.
    /// 
    /// Note: Constant tag commands can be reused because they don't expose any
    /// state information, they don't do any calculations, they don't store any data. 
    /// Their only purpose is to call a function and return a result, and they don't 
    /// hold reference to anything.
    /// </summary>
    public class TagCommandFactory
    {
        /// <summary>
        /// Static, so one logger serves every factory instance; Create writes to it only on its
        /// error paths.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TagCommandFactory));

        /// <summary>
        /// Constant tag commands usable for any rule
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// From here down, each command takes no constructor arguments, is built once per factory
        /// and is handed to every rule that maps to it, so all per-call input reaches it through
        /// the context and tracking given to Execute.
        /// </summary>
        private readonly ITagCommand _doNothingCommand = new DoNothingTagCommand();
        private readonly ITagCommand _appendCommand = new AppendTagCommand();
        private readonly ITagCommand _appendSubsetCommand = new AppendSubsetTagCommand();
        private readonly ITagCommand _appendMetadataCommand = new AppendMetadataTagCommand();
        private readonly ITagCommand _concatArrayCommand = new ConcatArrayTagCommand();
        private readonly ITagCommand _concatCommand = new ConcatTagCommand();
        private readonly ITagCommand _copyToCommand = new CopyToTagCommand();
        private readonly ITagCommand _expandToSubsetCommand = new ExpandToSubsetTagCommand();
        private readonly ITagCommand _expandPastIndexCommand = new ExpandPastIndexTagCommand();
        private readonly ITagCommand _insertCommand = new InsertTagCommand();
        private readonly ITagCommand _insertRepeatCommand = new InsertRepeatTagCommand();
        private readonly ITagCommand _insertSubsetCommand = new InsertSubsetTagCommand();
        private readonly ITagCommand _joinCommand = new JoinCommands.JoinTagCommand();
        /// <summary>
        /// Reads its string array from parameter 0 and shifts each element's tags by the running
        /// length plus one per element, with no separator tags of its own; for ["ab","cd"] the
        /// second element's tags move right by 3.
        /// </summary>
        private readonly ITagCommand _joinCommaCommand = new JoinCommaTagCommand();
        /// <summary>
        /// Uses the same join logic over a slice, with the array in parameter 1 and the start and
        /// count in parameters 2 and 3.
        /// </summary>
        private readonly ITagCommand _joinSubsetCommand = new JoinSubsetTagCommand();
        private readonly ITagCommand _mapPathCommand = new MapPathTagCommand();
        private readonly ITagCommand _offsetCommand = new OffsetTagCommand();
        private readonly ITagCommand _padLeftCommand = new PadLeftCommand();
        private readonly ITagCommand _pathCombineCommand = new JoinCommands.PathCombineTagCommand();
        private readonly ITagCommand _removeCommand = new RemoveTagCommand();
        private readonly ITagCommand _replaceCharCommand = new ReplaceCharTagCommand();
        private readonly ITagCommand _replaceStringCommand = new ReplaceStringTagCommand();
        private readonly ITagCommand _replaceCharSbCommand = new ReplaceStringBuilderCharTagCommand();
        private readonly ITagCommand _replaceStringSbCommand = new ReplaceStringBuilderStringTagCommand();
        private readonly ITagCommand _sourceCommand = new SourceTagCommand();
        private readonly ITagCommand _sbSetLengthCommand = new StringBuilderSetLengthCommand();
        /// <summary>
        /// Cuts the tag ranges of 'this' using the offset from parameter 0 and the count from
        /// parameter 1.
        /// </summary>
        private readonly ITagCommand _subsetParameterZeroOneTagCommand = new SubsetParameterZeroOneTagCommand();
        /// <summary>
        /// Makes the same cut, but the offset and count come from a two-element long array in
        /// context.Metadata; any other metadata yields null.
        /// </summary>
        private readonly ITagCommand _subsetParameterZeroOneMetadataTagCommand = new SubsetParameterZeroOneMetadataTagCommand();
        private readonly ITagCommand _subsetParameterOneTwoTagCommand = new SubsetParameterOneTwoTagCommand();
        private readonly ITagCommand _subsetParameterOneTwoCustomTagCommand = new SubsetParameterOneTwoCustomTagCommand();
        private readonly ITagCommand _subsetOneTagCommand = new SubsetOneTagCommand();
        private readonly ITagCommand _rangeSubsetTagCommand = new RangeSubsetTagCommand();
        private readonly ITagCommand _indexTagCommand = new IndexTagCommand();
        

        /// <summary>
        /// The container is kept only so it can be passed into each ClearTagCommand that Create
        /// builds.
        /// </summary>
        public TagCommandFactory(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Return the appropriate ITagCommand for a rule based on Command property on the rule.
        /// </summary>
        public ITagCommand Create(DataflowRule rule)
        {
            // The cases that return new instances are the ones whose command keeps data from this
            // rule, such as Sources, Target or Tags.
            switch (rule.Command)
            {
                case TagCommand.KEEP:
                    return new KeepTagCommand(rule.Sources);
                case TagCommand.APPEND:
                    return _appendCommand;
                case TagCommand.APPEND_SUBSET:
                    return _appendSubsetCommand;
                case TagCommand.APPEND_METADATA:
                    return _appendMetadataCommand;
                case TagCommand.CLEAR:
                    // Clear is the only command here that is given the thread data container.
                    return new ClearTagCommand(_threadDataContainer, rule.Sources);
                case TagCommand.CONCAT:
                    // A rule whose first parameter type is exactly "System.String[]" gets the
                    // array concat command; any other first type, for example "System.String",
                    // gets the plain one.
                    return rule.SigInfo.ParameterTypes[0] == "System.String[]"
                        ? _concatArrayCommand
                        : _concatCommand;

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
                    // Built per rule because the rule's first source decides whether tags come
                    // from a parameter or from this; the command then subsets from the offset in
                    // parameter 0 up to the highest tag stop plus one, so with offset 3 and
                    // highest stop 9 the subset is offset 3, count 7.
                    return new SubsetZeroTagCommand(rule.Sources);
                case TagCommand.SUBSET_ONE:
                    return _subsetOneTagCommand;
                case TagCommand.EXPAND:
                    return new ExpandTagCommand(rule.Sources);
                case TagCommand.EXPAND_SUBSET:
                    return _expandToSubsetCommand;
                case TagCommand.EXPAND_PAST_INDEX:
                    return _expandPastIndexCommand;
                case TagCommand.EXPAND_CONDITIONALLY:
                    return new ExpandConditionallyTagCommand(rule.Sources);
                case TagCommand.STRING_SPLIT:
                    return _doNothingCommand; // not implemented, no-op
                case TagCommand.SOURCE:
                    return _sourceCommand;
                case TagCommand.SB_SET_LENGTH:
                    return _sbSetLengthCommand;

                case TagCommand.CONTROL_SANITIZER:
                    // Sanitizers need the Tags that only a ControlRule carries; on any other rule
                    // this case logs an error and breaks out of the switch, so the
                    // unrecognized-command error below is logged as well and the do-nothing
                    // command is returned.
                    if (rule is ControlRule sanitizerRule)
                    {
                        return new SanitizerTagCommand(rule.Sources, rule.Target, sanitizerRule.Tags);
                    }

                    Logger.Error($"TagCommand '{rule.Command}' specified for non-security-control rule (not a `tagger` in policy) with signature:{rule.MethodSignature}");
                    break;

                case TagCommand.CONTROL_VALIDATOR:
                    if (rule is ControlRule validatorRule)
                    {
                        // The validator keeps the source's existing tag ranges and adds one range
                        // from 0 to the target's length minus one for each tag; a null source tag
                        // set, a null target or a zero length gives null instead.
                        return new ValidatorTagCommand(rule.Sources, rule.Target, validatorRule.Tags);
                    }

                    Logger.Error($"TagCommand '{rule.Command}' specified for non-security-control rule (not a `tagger` in policy) with signature:{rule.MethodSignature}");
                    break;

                case TagCommand.RANGE_SUBSET:
                    return _rangeSubsetTagCommand;
                case TagCommand.INDEX:
                    return _indexTagCommand;

                case TagCommand.BUILD_ABSOLUTE:
                    return new BuildAbsoluteTagCommand(rule.Sources);
            }

            // Reached for any command without a case and after either control case breaks; it
            // returns the shared do-nothing command instead of null.
            Logger.Error($"Unrecognized TagCommand:{rule.Command} for rule sig:{rule.MethodSignature}.");
            return _doNothingCommand;
        }
    }
}
