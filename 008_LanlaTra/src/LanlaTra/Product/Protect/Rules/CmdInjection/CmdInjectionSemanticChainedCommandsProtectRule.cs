/*
 * Detects shell command chaining or command substitution in a command line and reports it as a
 * command injection attack, blocking it in blocking mode. Configure sets the mode, and
 * OnCommandExecuted then does nothing until the mode is something other than OFF.
 * OnCommandExecuted drops empty input and code or URL exclusions, joins the file name and
 * arguments, and hands the result to FindInjection. FindInjection uses IndexOfChaining to locate
 * the first chaining character. It then ties the command to a request input, records a sample, and
 * throws when blocking. IndexOfChaining is a stack-based scanner that tracks shell quoting,
 * comment and arithmetic states.
 */
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model.Http;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    /// <summary>
    /// This protect rule report command injection findings by Shell semantic evaluation when command chaining has
    /// been detected within the command to execute.
    /// </summary>
    public class CmdInjectionSemanticChainedCommandsProtectRule : IConfigurableProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("CmdInjectionSemanticChainedCommandsProtectRule");

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        public string Id => "cmd-injection-semantic-chained-commands";

        /// <summary>
        /// Starts at OFF, so the rule inspects nothing until Configure has resolved a mode.
        /// </summary>
        public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

        public CmdInjectionSemanticChainedCommandsProtectRule(IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IHttpUtility httpUtility,
            IProtectRuleModeEvaluator ruleModeEvaluator, IProtectDataSanitizer protectDataSanitizer)
        {
            _requestContext = requestContext;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
        }

        public void Configure()
        {
            // The mode comes from this configuration key together with the rule Id, and it is read
            // again on every Configure call.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection-semantic-chained-commands.mode", Id);
        }

        public void OnCommandExecuted(
            string fileName,
            string arguments,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            // Only returns when both parts are empty; if either one has text, evaluation goes on.
            if (string.IsNullOrEmpty(fileName) &&
                string.IsNullOrEmpty(arguments))
            {
                return;
            }

            // HasCodeExclusions is checked first, so the stack-based IsCodeExclusion lookup runs
            // only when code exclusions exist at all.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack, out string exclusionName))
            {
                Logger.Trace(() => $"OnCommandExecuted: Not inspecting {Id} rule due to Code exclusion named: '{exclusionName}'");
                return;
            }

            // Current can be null when there is no active request; URL exclusions are then skipped
            // and FindInjection still runs with a null request.
            var requestContext = _requestContext.Current;

            if (requestContext != null)
            {
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, Id, requestContext.Uri, out string exclusionNameForUrl))
                {
                    Logger.Trace(() => $"OnCommandExecuted: Not inspecting request listening {Id} rule for {requestContext.Uri} due to URL exclusion named '{exclusionNameForUrl}'");
                    return;
                }
            }

            Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // Avoids a doubled space: "sh" with " -c x" gives "sh -c x", and "sh" with "ls" gives
            // "sh ls"; null arguments take the " " branch and give "sh ".
            var separator = arguments != null && arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
            var fullCommand = $"{fileName}{separator}{arguments}";

            FindInjection(requestContext, fullCommand, stack);
        }

        private void FindInjection(RequestData requestData, string fullCommand, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (string.IsNullOrEmpty(fullCommand))
            {
                return;
            }

            // A negative index means no chaining was found, so nothing is recorded and the command
            // is left alone.
            var chainingIndex = IndexOfChaining(fullCommand);

            if (chainingIndex < 0)
            {
                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // When no request input contains the command, the attack is attributed to an UNKNOWN
            // input holding the whole command line.
            if (!ProtectHelper.TryFindMatchingInput(_httpUtility, requestData, fullCommand, out UserInputDTM userInput))
            {
                userInput = new UserInputDTM
                {
                    Type = UserInputType.UNKNOWN,
                    Name = string.Empty,
                    Value = fullCommand
                };
            }

            // Every detection that reaches this point is treated as applicable and confirmed;
            // Effective is true only when the command is not blocked.
            userInput.Applicable = true;

            userInput.ConfirmedAttack = true;
            userInput.Time = DateTime.UtcNow;
            userInput.Effective = !shouldBlock;

            var sampleData = BuildReport(fullCommand, userInput, chainingIndex, shouldBlock, stack);

            var attackResult = shouldBlock
                ? RuleAttackResult.BLOCKED
                : RuleAttackResult.EXPLOITED;

            // The sample is recorded before the exception so that blocked attempts are reported
            // too.
            _sampleRecorder.RecordSample(requestData, Id, sampleData, attackResult, true);

            if (shouldBlock)
            {
                // Throwing here stops the caller from continuing with the command.
                throw new AttackBlockedException($"Command injection chaining detected by {Id}");
            }
        }

        private ProtectRuleSampleDTM BuildReport(string fullCommand,
            UserInputDTM input, int chainingIndex, bool shouldBlock, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The reported span runs from the first chaining character to the end of the command;
            // for "ls; rm x", StartIndex is 2 and EndIndex is 8.
            var cmdInjectionDetails = new CmdInjectionDetailsDTM(fullCommand)
            {
                StartIndex = chainingIndex,
                EndIndex = fullCommand.Length,
                Input = input
            };

            // Details are sanitized and then serialized once; JRaw embeds that JSON text as is
            // rather than as a string value.
            var details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(cmdInjectionDetails)));

            return new ProtectRuleSampleDTM
            {
                Details = details,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
        }

        /// <summary>
        /// Returns the index of the first character that starts a second command, or -1 if there is
        /// none. The top of the state stack decides how each character is read, and nesting such as
        /// quotes inside arithmetic is kept by pushing and popping states.
        /// </summary>
        public static int IndexOfChaining(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return -1;
            }

            var cmdExecState = new Stack<CommandState>();
            // The base Command state is never popped, because every Pop happens in a state that
            // was pushed on top of it, so Peek always has an element.
            cmdExecState.Push(CommandState.Command);

            var ptr = 0;

            while (ptr < cmd.Length)
            {
                var c = cmd[ptr];

                switch (cmdExecState.Peek())
                {
                    case CommandState.Command:
                        // A separator or substitution outside quotes ends the scan; for "echo a|b"
                        // the result is 6.
                        if (IsSeparator(c) || HasSubstitutionAt(c, cmd, ptr))
                        {
                            return ptr;
                        }

                        var newCmdState = GetNextCommandState(c, cmd, ptr);

                        if (newCmdState != CommandState.Command)
                        {
                            cmdExecState.Push(newCmdState);
                        }

                        // Skips all three characters of "$((" at once so the inner "$(" is not
                        // re-read as a substitution.
                        if (newCmdState == CommandState.Arithmetic)
                        {
                            ptr += 3;
                        }
                        else
                        {
                            ++ptr;
                        }
                        break;

                    case CommandState.Quote:
                        // Inside single quotes nothing is special until the closing quote, so
                        // "echo 'a;b'" returns -1.
                        if (IsSingleQuote(c))
                        {
                            cmdExecState.Pop();
                        }

                        ++ptr;
                        break;

                    case CommandState.DoubleQuote:
                        // Substitution still works inside double quotes, so for "echo \"$(id)\""
                        // the scan returns 6.
                        if (HasSubstitutionAt(c, cmd, ptr))
                        {
                            return ptr;
                        }

                        // A double quote preceded by a backslash is escaped and does not close the
                        // state; other separators inside double quotes are ignored.
                        if (IsDoubleQuote(c) && ptr > 0 && cmd[ptr - 1] != '\\')
                        {
                            cmdExecState.Pop();
                            ++ptr;
                        }
                        else if (HasArithmeticStartAt(cmd, ptr))
                        {
                            cmdExecState.Push(CommandState.Arithmetic);
                            ptr += 3;
                        }
                        else
                        {
                            ++ptr;
                        }
                        break;

                    case CommandState.Comment:
                        // A comment runs to the newline, and that newline is reported as chaining;
                        // "ls #x\nid" returns 5.
                        if (IsNewline(c))
                        {
                            return ptr;
                        }

                        ++ptr;
                        break;

                    case CommandState.Arithmetic:
                        // Inside "$((...))" a substitution counts as chaining, a double quote
                        // opens a nested quoted state, and "))" pops back to the enclosing state.
                        if (HasSubstitutionAt(c, cmd, ptr))
                        {
                            return ptr;
                        }

                        if (IsDoubleQuote(c))
                        {
                            cmdExecState.Push(CommandState.DoubleQuote);
                            ++ptr;
                        }
                        else if (HasArithmeticEndAt(cmd, ptr))
                        {
                            cmdExecState.Pop();
                            ptr += 2;
                        }
                        else
                        {
                            ++ptr;
                        }
                        break;
                }

                if (ptr >= cmd.Length)
                {
                    break;
                }
            }

            // Reaching the end, even with an unclosed quote or arithmetic still on the stack,
            // means no chaining was found.
            return -1;
        }

        private static CommandState GetNextCommandState(char c, string cmd, int offset)
        {
            if (IsSingleQuote(c))
            {
                return CommandState.Quote;
            }

            if (IsDoubleQuote(c))
            {
                return CommandState.DoubleQuote;
            }

            if (IsComment(c))
            {
                return CommandState.Comment;
            }

            if (HasArithmeticStartAt(cmd, offset))
            {
                return CommandState.Arithmetic;
            }

            return CommandState.Command;
        }

        private static bool IsSingleQuote(char c)
        {
            return c == '\'';
        }

        private static bool IsDoubleQuote(char c)
        {
            return c == '"';
        }

        private static bool IsComment(char c)
        {
            return c == '#';
        }

        /// <summary>
        /// A backtick always counts; "$(" counts only when it is not the start of "$((", so "$(id)"
        /// is true and "$((1+2))" is false.
        /// </summary>
        private static bool HasSubstitutionAt(char c, string cmd, int offset)
        {
            switch (c)
            {
                case '`':
                    return true;

                default:
                    var remainingLength = cmd.Length - offset;
                    const int SUBSTITUTION_PATTERN_LENGTH = 2;
                    if (remainingLength >= SUBSTITUTION_PATTERN_LENGTH &&
                        cmd.Substring(offset, SUBSTITUTION_PATTERN_LENGTH) == "$(" &&
                        !HasArithmeticStartAt(cmd, offset))
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// The set covers command separators and also the redirections &lt; and &gt;, so "cat
        /// &lt;f" is reported as chaining.
        /// </summary>
        private static bool IsSeparator(char c)
        {
            switch (c)
            {
                case ';':
                case '<':
                case '>':
                case '|':
                case '&':
                case '\n':
                    return true;
            }

            return false;
        }

        private static bool IsNewline(char c)
        {
            return c == '\n';
        }

        /// <summary>
        /// The length check keeps Substring from throwing when fewer than three characters remain.
        /// </summary>
        private static bool HasArithmeticStartAt(string cmd, int offset)
        {
            var remainingLength = cmd.Length - offset;

            const int PATTERN_LENGTH = 3;

            if (remainingLength >= PATTERN_LENGTH &&
                cmd.Substring(offset, PATTERN_LENGTH) == "$((")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same length guard for the two-character "))" that closes an arithmetic expansion.
        /// </summary>
        private static bool HasArithmeticEndAt(string cmd, int offset)
        {
            var remainingLength = cmd.Length - offset;

            const int PATTERN_LENGTH = 2;

            if (remainingLength >= PATTERN_LENGTH &&
                cmd.Substring(offset, PATTERN_LENGTH) == "))")
            {
                return true;
            }

            return false;
        }
    }
}
