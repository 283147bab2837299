/*
 * Flags a command when its text, joined from file name and arguments, contains shell chaining or
 * command substitution outside quoting, without scoring any input. OnCommandExecuted applies mode,
 * code and URL exclusions. FindInjection then uses the static IndexOfChaining scanner to find the
 * first chaining point. A hit is attributed to a matching request input when one is found,
 * otherwise to a synthetic input holding the whole command. It is then recorded as a sample and,
 * in blocking mode, rejected with an exception.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Exceptions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Settings;
using LanlaTra.Utilities;
using NLog;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CmdInjectionSemanticChainedCommandsProtectRule : IConfigurableProtectRule
    {
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public string Id => "cmd-injection-semantic-chained-commands";

        public ProtectionMode Mode { get; private set; }

        public CmdInjectionSemanticChainedCommandsProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IHttpUtility httpUtility, IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            _ruleModeEvaluator = ruleModeEvaluator;

            Mode = ProtectionMode.OFF;
        }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.cmd-injection-semantic-chained-commands.mode", Id, null, appSettings);
        }

        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF) { return; }

            // if there isn't a command, then there clearly isn't an injection
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments)) { return; }

            // The stack is compared against code exclusions only when any exist.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                Logging.LogVerbose(() => $"{nameof(CmdInjectionSemanticChainedCommandsProtectRule)}.{nameof(OnCommandExecuted)}: Not inspecting {Id} rule due to Code exclusion");
                return;
            }

            var requestContext = _requestContext.Current;
            // URL exclusions are checked only when a request context exists; with no context the
            // command is still inspected and the null context is passed on.
            if (requestContext != null && _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, Id, requestContext.Uri))
            {
                Logging.LogVerbose(() => $"{nameof(CmdInjectionSemanticChainedCommandsProtectRule)}.{nameof(OnCommandExecuted)}: Not inspecting request listening {Id} rule for {requestContext.Uri} due to URL exclusion");
                return;
            }

            Logging.LogVerbose(() => $"{nameof(CmdInjectionSemanticChainedCommandsProtectRule)}.{nameof(OnCommandExecuted)}: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // When arguments is null the padding is still a space, so "ls" with null arguments
            // becomes "ls ". "sh" with "-c id" becomes "sh -c id".
            var argumentsPadding = arguments?.StartsWith(" ", StringComparison.Ordinal) == true ? string.Empty : " ";
            var fullCommand = $"{fileName}{argumentsPadding}{arguments}";

            FindInjection(requestContext, fullCommand, stack);
        }

        private void FindInjection(RequestContext requestContext, string fullCommand, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (string.IsNullOrEmpty(fullCommand)) { return; }

            // A negative index means no chaining or substitution was found, so nothing is
            // reported.
            var chainingIndex = IndexOfChaining(fullCommand);

            if (chainingIndex < 0) { return; }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // We need to try to find any matching input that ~"could~" have been passed in to this rule. We check
            // a few things. Bigger to smaller spectrum:

            // -   Does the fullCommand contain the entire exact value of an input?
            // -   Does the fullCommand contain a decoded version of an input?
            // -   Do any encodings of fullCommand contain the entire exact value of an input?
            // -   Do any encodings of fullCommand contain the decoded version of an input?
            // -   Finally if all of those fail, we just return a UserInput that contains the entire fullCommand
            //     that's just an approximation.

            if (!ProtectHelper.TryFindMatchingInput(_httpUtility, requestContext, fullCommand, out var matchingInput))
            {
                // The fallback input's value is the whole command, so the report still carries the
                // text when no request value matched.
                matchingInput = new UserInputDTM
                {
                    Type = UserInputType.UNKNOWN,
                    Name = string.Empty,
                    Value = fullCommand
                };
            }

            // Force the values to expected here for now:
            matchingInput.Applicable = true;
            matchingInput.ConfirmedAttack = true;
            matchingInput.Effective = !shouldBlock;
            matchingInput.Time = DateTime.UtcNow;

            var sample = BuildReport(fullCommand, matchingInput, chainingIndex, shouldBlock, stack);
            // As with input tracing, an unblocked chaining hit ran, so it is reported as effective.
            var result = shouldBlock ? RuleAttackResult.ATTACK_BLOCKED : RuleAttackResult.ATTACK_EFFECTIVE;

            _sampleRecorder.RecordSample(requestContext, Id, sample, result, true);

            if (shouldBlock)
            {
                throw new AttackBlockedException("Command injection chaining detected");
            }
        }

        private ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, int chainingIndex, bool shouldBlock, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            // StartIndex is the chaining offset and EndIndex the last character's index,
            // inclusive; for "ls; id" they are 2 and 5.
            var json = new JRaw(JsonUtil.SerializeObject(new CmdInjectionDetailsDTM
            {
                Command = fullCommand,
                StartIndex = chainingIndex,
                EndIndex = fullCommand.Length - 1,
                Input = input
            }));

            return new ProtectRuleSampleDTM {
                Details = json,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
        }

        /// <summary>
        /// Walks the string once with a stack of nested states: plain command, single quote, double
        /// quote, comment and arithmetic. It returns the offset of the first separator or
        /// substitution that the current state allows. It returns -1 when none is found or the
        /// input is null or empty. Unclosed quotes or arithmetic run to the end and yield -1.
        /// </summary>
        public static int IndexOfChaining(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return -1;
            }

            // The bottom Command state is never popped, since only Quote, DoubleQuote and
            // Arithmetic pop and each of them is pushed above it.
            var stack = new Stack<CommandState>();
            stack.Push(CommandState.Command);

            var offset = 0;
            while (offset < cmd.Length)
            {
                var c = cmd[offset];

                switch (stack.Peek())
                {
                    // In plain command text a separator or substitution ends the scan at once. For
                    // "ls 'a;b' ; rm", the semicolon inside the quotes is skipped and 9 is
                    // returned.
                    case CommandState.Command:
                        if (IsSeparator(c)) { return offset; }
                        if (HasSubstitutionAt(c, cmd, offset)) { return offset; }

                        var nextState = GetNextCommandState(c, cmd, offset);

                        if (nextState != CommandState.Command) { stack.Push(nextState); }
                        // An arithmetic start skips all three characters of "$((" so its
                        // parentheses are not rescanned; other new states advance by one past
                        // their opening character.
                        if (nextState == CommandState.Arithmetic) { offset += 3; }
                        else { offset++; }
                        break;
                    // Inside single quotes every character is literal until the closing quote.
                    case CommandState.Quote:
                        if (IsSingleQuote(c)) { stack.Pop(); }
                        offset++;
                        break;
                    case CommandState.DoubleQuote:
                        // Double quotes still allow substitution: for echo "$(id)" the scan
                        // returns 6, the offset of the dollar sign.
                        if (HasSubstitutionAt(c, cmd, offset)) { return offset; }

                        if (IsDoubleQuote(c)) { stack.Pop(); }
                        else if (HasArithmeticStartAt(cmd, offset))
                        {
                            stack.Push(CommandState.Arithmetic);
                            offset += 3;
                            break;
                        }
                        offset++;
                        break;
                    // A comment hides separators until a newline, whose offset is returned because
                    // the text after it is a new command.
                    case CommandState.Comment:
                        if (IsNewline(c)) { return offset; }
                        offset++;
                        break;
                    // Arithmetic text ignores separators but still reports substitutions. A double
                    // quote inside it pushes DoubleQuote, and "))" pops back while skipping both
                    // characters. For "echo $((1+2))" the scan ends with -1.
                    case CommandState.Arithmetic:
                        if (HasSubstitutionAt(c, cmd, offset)) { return offset; }

                        if (IsDoubleQuote(c)) { stack.Push(CommandState.DoubleQuote); }
                        else if (HasArithmeticEndAt(cmd, offset))
                        {
                            stack.Pop();
                            offset += 2;
                            break;
                        }
                        offset++;
                        break;

                }
            }

            return -1;
        }

        /// <summary>
        /// Returns Command for ordinary characters, which the caller treats as staying in the
        /// current state rather than pushing.
        /// </summary>
        private static CommandState GetNextCommandState(char c, string cmd, int offset)
        {

            if (IsSingleQuote(c)) { return CommandState.Quote; }
            if (IsDoubleQuote(c)) { return CommandState.DoubleQuote; }
            if (IsComment(c)) { return CommandState.Comment; }
            if (HasArithmeticStartAt(cmd, offset)) { return CommandState.Arithmetic; }

            return CommandState.Command;
        }

        private static bool IsSingleQuote(char c) { return c == '\''; }
        private static bool IsDoubleQuote(char c) { return c == '"'; }
        private static bool IsComment(char c) { return c == '#'; }

        /// <summary>
        /// A backtick always counts. "$(" counts only when it does not start "$((", so arithmetic
        /// is not mistaken for substitution.
        /// </summary>
        private static bool HasSubstitutionAt(char c, string cmd, int offset)
        {
            if (c == '`') { return true; }
            if (cmd.Length - offset >= 2 && cmd.Substring(offset, 2) == "$(" && !HasArithmeticStartAt(cmd, offset)) { return true; }
            return false;
        }

        /// <summary>
        /// Newline and the control characters &amp;, ;, &lt;, &gt; and | start a new or redirected
        /// command. Whitespace is not a separator, so the space joining file name and arguments
        /// never triggers.
        /// </summary>
        private static bool IsSeparator(char c)
        {
            switch (c)
            {
                case '\n':
                case '&':
                case ';':
                case '<':
                case '>':
                case '|':
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsNewline(char c) { return c == '\n'; }

        /// <summary>
        /// The length check precedes Substring, so offsets near the end of the string return false
        /// instead of throwing.
        /// </summary>
        private static bool HasArithmeticStartAt(string cmd, int offset)
        {
            if (cmd.Length - offset >= 3 && cmd.Substring(offset, 3) == "$((") { return true; }
            return false;
        }

        private static bool HasArithmeticEndAt(string cmd, int offset)
        {
            if (cmd.Length - offset >= 2 && cmd.Substring(offset, 2) == "))") { return true; }
            return false;
        }
    }
}
