/*
 * Maps each data-flow rule to the command that moves tags across the rule's method call. Commands
 * without per-rule state are built once per factory in fields and handed out on every matching
 * call, so one instance serves many rules; commands that need the rule's sources, target or tag
 * are built fresh. Create never returns null: a rule it cannot map is logged and gets the
 * do-nothing command.
 */
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.Model;
using LanlaTra.Assess.DataFlow.TagCommands.JoinCommands;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class TagCommandFactory
    {
        /// <summary>
        /// Shared instances: every Create call that returns one of these gives the same object, so
        /// any state such a command kept would be seen by every rule mapped to it.
        /// </summary>
        private readonly ITagCommand append = new AppendTagCommand();
        private readonly ITagCommand appendSubset = new AppendSubsetTagCommand();
        /// <summary>
        /// Set in the constructor rather than inline because it needs the assess context.
        /// </summary>
        private readonly ITagCommand clear;
        private readonly ITagCommand concat = new ConcatTagCommand();
        private readonly ITagCommand concatArray = new ConcatArrayTagCommand();
        private readonly ITagCommand copyTo = new CopyToTagCommand();
        private readonly ITagCommand doNothing = new DoNothingTagCommand();
        private readonly ITagCommand expandSubset = new ExpandToSubsetTagCommand();
        private readonly ITagCommand insert = new InsertTagCommand();
        private readonly ITagCommand insertRepeat = new InsertRepeatTagCommand();
        private readonly ITagCommand insertSubset = new InsertSubsetTagCommand();
        private readonly ITagCommand join = new JoinTagCommand();
        private readonly ITagCommand joinComma = new JoinCommaTagCommand();
        private readonly ITagCommand joinPath = new PathCombineTagCommand();
        private readonly ITagCommand joinSubset = new JoinSubsetTagCommand();
        private readonly ITagCommand mapPath = new MapPathTagCommand();
        private readonly ITagCommand offset = new OffsetTagCommand();
        private readonly ITagCommand padLeft = new PadLeftCommand();
        private readonly ITagCommand remove = new RemoveTagCommand();
        private readonly ITagCommand replaceChar = new ReplaceCharTagCommand();
        private readonly ITagCommand replaceString = new ReplaceStringTagCommand();
        private readonly ITagCommand replaceCharSb = new ReplaceStringBuilderCharTagCommand();
        private readonly ITagCommand replaceStringSb = new ReplaceStringBuilderStringTagCommand();
        private readonly ITagCommand source = new SourceTagCommand();
        private readonly ITagCommand sbSetLength = new StringBuilderSetLengthCommand();
        private readonly ITagCommand subset01 = new SubsetThisTagCommand();
        private readonly ITagCommand subset12 = new SubsetParameterTagCommand();
        private readonly ITagCommand subsetZero = new SubsetZeroTagCommand();

        /// <summary>
        /// The context is only handed to the clear command; the factory keeps no other reference to
        /// it.
        /// </summary>
        public TagCommandFactory(IAssessContext assessContext)
        {
            clear = new ClearTagCommand(assessContext);
        }

        /// <summary>
        /// Apart from the error logs, only CONCAT, KEEP, EXPAND and the two control commands look
        /// past rule.Command, to the signature, sources, target or tag.
        /// </summary>
        public ITagCommand Create(DataFlowRule rule)
        {
            switch (rule.Command)
            {
                // Built per call because it keeps the rule's sources.
                case TagCommand.KEEP:
                    return new KeepTagCommand(rule.Sources);
                case TagCommand.APPEND:
                    return append;
                case TagCommand.APPEND_SUBSET:
                    return appendSubset;
                case TagCommand.CLEAR:
                    return clear;
                case TagCommand.CONCAT:
                    // Picks the array variant when the first parameter type's full name matches
                    // that of string[]; any other first parameter type gets the plain concat.
                    if (rule.SigInfo.ParameterTypes[0] == typeof(string[]).FullName)
                    {
                        return concatArray;
                    }
                    else
                    {
                        return concat;
                    }
                case TagCommand.COPY_TO:
                    return copyTo;
                case TagCommand.INSERT:
                    return insert;
                case TagCommand.INSERT_REPEAT:
                    return insertRepeat;
                case TagCommand.INSERT_SUBSET:
                    return insertSubset;
                case TagCommand.JOIN:
                    return join;
                case TagCommand.JOIN_COMMA:
                    return joinComma;
                case TagCommand.JOIN_PATH:
                    return joinPath;
                case TagCommand.JOIN_SUBARRAY:
                    return joinSubset;
                case TagCommand.MAP_PATH:
                    return mapPath;
                case TagCommand.OFFSET:
                    return offset;
                case TagCommand.PAD_LEFT:
                    return padLeft;
                case TagCommand.REMOVE:
                    return remove;
                case TagCommand.REPLACE_CHAR:
                    return replaceChar;
                case TagCommand.REPLACE_STRING:
                    return replaceString;
                case TagCommand.REPLACE_CHAR_SB:
                    return replaceCharSb;
                case TagCommand.REPLACE_STRING_SB:
                    return replaceStringSb;
                case TagCommand.SUBSET_01:
                    return subset01;
                case TagCommand.SUBSET_12:
                    return subset12;
                case TagCommand.SUBSET_ZERO:
                    return subsetZero;
                // Like KEEP, built per call around the rule's sources.
                case TagCommand.EXPAND:
                    return new ExpandTagCommand(rule.Sources);
                case TagCommand.EXPAND_SUBSET:
                    return expandSubset;
                // Split is mapped explicitly to the do-nothing command, so it is not logged as
                // unrecognized.
                case TagCommand.STRING_SPLIT:
                    return doNothing;
                case TagCommand.SOURCE:
                    return source;
                case TagCommand.SB_SET_LENGTH:
                    return sbSetLength;
                case TagCommand.CONTROL_SANITIZER:
                case TagCommand.CONTROL_VALIDATOR:
                    // Only a ControlRule carries the tag the control command applies; the command
                    // is built per call with the rule's sources, target and tag.
                    if (rule is ControlRule controlRule)
                    {
                        return new ControlTagCommand(rule.Sources, rule.Target, controlRule.Tag);
                    }
                    else
                    {
                        Logging.LogError(() => $"TagCommand '{rule.Command}' specified for non-security-control rule (not a `tagger` in policy) with signature:{rule.MethodSignature}");
                    }

                    // Breaking here falls through to the generic error below, so a control command
                    // on a non-control rule logs two errors and still gets the do-nothing command.
                    break;
            }

            // Reached for any command value with no case above; returning the do-nothing command
            // keeps callers from receiving null.
            Logging.LogError(() => $"Unrecognized TagCommand:{rule.Command} for rule sig:{rule.MethodSignature}.");
            return doNothing;
        }
    }
}
