/*
 * Maps each dataflow rule's TagCommand to the ITagCommand that computes its tags. Most commands
 * hold no data from the rule, so one instance of each is built with the factory and handed out for
 * every rule that asks for it; these shared commands must therefore keep no state between Execute
 * calls. Keep, Expand and the security-control commands carry the rule's sources, and for control
 * rules also the target and tag, so a new one is made per call. Unknown or misused commands are
 * logged and fall back to the do-nothing command, so Create never returns null.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.Model;
using LanlaTra.Assess.DataFlow.TagCommands.JoinCommands;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class TagCommandFactory
    {
        /// <summary>
        /// Clear is the only command built from the assess context, so it is assigned in the
        /// constructor rather than inline like the others.
        /// </summary>
        private readonly ITagCommand _clearCommand;
        /// <summary>
        /// This instance also serves as the fallback for unrecognized or misused commands.
        /// </summary>
        private readonly ITagCommand _doNothingCommand = new DoNothingTagCommand();
        private readonly ITagCommand _appendCommand = new AppendTagCommand();
        private readonly ITagCommand _appendSubsetCommand = new AppendSubsetTagCommand();
        private readonly ITagCommand _concatArrayCommand = new ConcatArrayTagCommand();
        private readonly ITagCommand _concatCommand = new ConcatTagCommand();
        private readonly ITagCommand _copyToCommand = new CopyToTagCommand();
        private readonly ITagCommand _expandToSubsetCommand = new ExpandToSubsetTagCommand();
        private readonly ITagCommand _insertCommand = new InsertTagCommand();
        private readonly ITagCommand _insertRepeatCommand = new InsertRepeatTagCommand();
        private readonly ITagCommand _insertSubsetCommand = new InsertSubsetTagCommand();
        private readonly ITagCommand _joinCommand = new JoinTagCommand();
        private readonly ITagCommand _joinCommaCommand = new JoinCommaTagCommand();
        private readonly ITagCommand _joinSubsetCommand = new JoinSubsetTagCommand();
        private readonly ITagCommand _mapPathCommand = new MapPathTagCommand();
        private readonly ITagCommand _offsetCommand = new OffsetTagCommand();
        private readonly ITagCommand _padLeftCommand = new PadLeftCommand();
        private readonly ITagCommand _pathCombineCommand = new PathCombineTagCommand();
        private readonly ITagCommand _removeCommand = new RemoveTagCommand();
        private readonly ITagCommand _replaceCharCommand = new ReplaceCharTagCommand();
        private readonly ITagCommand _replaceStringCommand = new ReplaceStringTagCommand();
        private readonly ITagCommand _replaceCharSbCommand = new ReplaceStringBuilderCharTagCommand();
        private readonly ITagCommand _replaceStringSbCommand = new ReplaceStringBuilderStringTagCommand();
        private readonly ITagCommand _sourceCommand = new SourceTagCommand();
        private readonly ITagCommand _sbSetLengthCommand = new StringBuilderSetLengthCommand();
        private readonly ITagCommand _subsetThisCommand =  new SubsetThisTagCommand();
        private readonly ITagCommand _subsetParameterCommand = new SubsetParameterTagCommand();
        private readonly ITagCommand _subsetZeroTagCommand = new SubsetZeroTagCommand();

        public TagCommandFactory(IAssessContext assessContext)
        {
            _clearCommand = new ClearTagCommand(assessContext);
        }

        /// <summary>
        /// Returns a shared command for most values and a new, rule-bound command for Keep, Expand,
        /// SecurityControl and SecSanitizer.
        /// </summary>
        public ITagCommand Create(DataFlowRule rule)
        {
            switch (rule.Command)
            {
                case TagCommand.Keep:
                    // A new instance is made because it keeps the rule's own source pointers.
                    return new KeepTagCommand(rule.Sources);
                case TagCommand.Append:
                    return _appendCommand;
                case TagCommand.AppendSubset:
                    return _appendSubsetCommand;
                case TagCommand.Clear:
                    return _clearCommand;
                case TagCommand.Concat:
                    // string.Concat(string[]) vs string.Concat(String, String...)
                    // The difference is the way the strings are annotated
                    // Left alone, both would match to the second impl
                    // Only if TT __explicitly passes the array__ do we use this impl
                    if (rule.SigInfo.ParameterTypes[0] == "System.String[]")
                    {
                        // ParameterTypes[0] is compared with the exact full type name, so only a
                        // signature whose first parameter is written as System.String[] takes the
                        // array path.
                        return _concatArrayCommand;
                    }
                    return _concatCommand;
                case TagCommand.CopyTo:
                    return _copyToCommand;
                case TagCommand.Insert:
                    return _insertCommand;
                case TagCommand.InsertRepeat:
                    return _insertRepeatCommand;
                case TagCommand.InsertSubset:
                    return _insertSubsetCommand;
                case TagCommand.Join:
                    return _joinCommand;
                case TagCommand.JoinComma:
                    return _joinCommaCommand;
                case TagCommand.PathCombine:
                    return _pathCombineCommand;
                case TagCommand.JoinSubset:
                    return _joinSubsetCommand;
                case TagCommand.MapPath:
                    return _mapPathCommand;
                case TagCommand.Offset:
                    return _offsetCommand;
                case TagCommand.PadLeft:
                    return _padLeftCommand;
                case TagCommand.Remove:
                    return _removeCommand;
                case TagCommand.ReplaceChar:
                    return _replaceCharCommand;
                case TagCommand.ReplaceString:
                    return _replaceStringCommand;
                case TagCommand.ReplaceCharSb:
                    return _replaceCharSbCommand;
                case TagCommand.ReplaceStringSb:
                    return _replaceStringSbCommand;
                case TagCommand.SubsetThis:
                    return _subsetThisCommand;
                case TagCommand.SubsetParameter:
                    return _subsetParameterCommand;
                case TagCommand.SubsetZero:
                    return _subsetZeroTagCommand;
                case TagCommand.Expand:
                    // Like Keep, this is built per rule because it captures rule.Sources.
                    return new ExpandTagCommand(rule.Sources);
                case TagCommand.ExpandToSubset:
                    return _expandToSubsetCommand;
                case TagCommand.DoNothing:
                    return _doNothingCommand;
                case TagCommand.Source:
                    return _sourceCommand;
                case TagCommand.SbSetLength:
                    return _sbSetLengthCommand;
                case TagCommand.SecurityControl:
                case TagCommand.SecSanitizer:
                    // Both control commands need a ControlRule to supply the tag; any other rule
                    // type falls out of the switch.
                    if (rule is ControlRule controlRule)
                    {
                        return new ControlTagCommand(rule.Sources, rule.Target, controlRule.Tag);
                    }
                    // This is a grammar error that would indicate a bad policy file
                    Common.Logs.Logging.LogError(() => $"TagCommand '{rule.Command}' specified for non-security-control rule (not a `tagger` in policy) with signature:{rule.MethodSignature}");
                    // The break leads to the generic error below, so a misused control command is
                    // logged twice and then gets the do-nothing command.
                    break;
            }
            // This is reached for any enum value without a case and after the control-rule error,
            // and the rule still receives a non-null command.
            Common.Logs.Logging.LogError(() => $"Unrecognized TagCommand:{rule.Command} for rule sig:{rule.MethodSignature}.");
            return _doNothingCommand;
        }
    }
}
