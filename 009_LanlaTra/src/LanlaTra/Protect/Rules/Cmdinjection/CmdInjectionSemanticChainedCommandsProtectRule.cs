/*
 * Reports or blocks commands whose text chains a further command, without relying on earlier input
 * scoring. OnCommandExecuted applies the mode, code-exclusion and URL-exclusion checks and joins
 * the file name and arguments into one string. EvaluateCmd then runs IndexOfChaining, a single
 * left-to-right scan that keeps a stack of quote, comment and arithmetic contexts and returns the
 * first position that starts a chained or substituted command. On a hit, the request input
 * containing the command is looked up, or a synthetic UNKNOWN input is built. A sample is
 * recorded, and blocking mode throws AttackBlockedException. Mode stays OFF until Configure sets
 * it.
 */
using System;
using System.Collections.Generic;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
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

        public CmdInjectionSemanticChainedCommandsProtectRule(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IHttpUtility httpUtility,
            IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            _ruleModeEvaluator = ruleModeEvaluator;
            Mode = ProtectionMode.OFF;
        }

        /// <inheritdoc cref="IConfigurableProtectRule.Configure"/>
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // Reads the mode from this rule's own configuration key, separate from the
            // cmd-injection key.
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.cmd-injection-semantic-chained-commands.mode", Id, null, appSettings);
        }

        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                return;
            }

            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                Logging.LogVerbose(() => $"CmdInjectionSemanticChainedCommandsProtectRule.OnCommandExecuted: Not inspecting {Id} rule due to Code exclusion");
                return;
            }

            // The current context may be null; the URL exclusion is then skipped, and EvaluateCmd
            // still runs with a null context.
            var context = _requestContext.Current;
            if (context != null)
            {
                if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, Id, context.Uri))
                {
                    Logging.LogVerbose(() => $"CmdInjectionSemanticChainedCommandsProtectRule.OnCommandExecuted: Not inspecting request listening {Id} rule for {context.Uri} due to URL exclusion");
                    return;
                }
            }

            Logging.LogVerbose(() => $"CmdInjectionSemanticChainedCommandsProtectRule.OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // Arguments may be null when only fileName was given, so no spacing is added then.
            var spacing = arguments == null || arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
            // ("ls", "-la") gives "ls -la", ("ls", null) gives "ls", and ("ls", "") gives "ls "
            // with a trailing space.
            var fullCommand = fileName + spacing + arguments;

            EvaluateCmd(context, fullCommand, stack);
        }

        /// <summary>
        /// Executes semantic parsing algorithm on command to see if it attempts chaining
        /// </summary>
        private void EvaluateCmd(RequestContext context, string fullCommand, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (string.IsNullOrEmpty(fullCommand)) return;

            // The scan alone decides whether anything is reported; request inputs are only
            // consulted afterwards, to attribute the finding.
            var indexOfInvalidCommand = IndexOfChaining(fullCommand);
            if (indexOfInvalidCommand < 0) return;

            var blocked = ProtectHelper.IsInBlockingMode(this);

            // Tries to tie the command to a request input; when none is found, the whole command
            // is reported as an UNKNOWN input with an empty name.
            if (!ProtectHelper.TryFindMatchingInput(_httpUtility, context, fullCommand, out var userInput))
            {
                userInput = new UserInputDTM
                {
                    Type = UserInputType.UNKNOWN,
                    Name = string.Empty,
                    Value = fullCommand
                };
            }

            userInput.Applicable = true;
            userInput.ConfirmedAttack = true;
            // Effective is true only when the command is allowed to run, so a blocked attempt is
            // recorded as not effective.
            userInput.Effective = !blocked;
            userInput.Time = DateTime.UtcNow;

            var sample = CreateSample(fullCommand, userInput, indexOfInvalidCommand, blocked, stack);
            _sampleRecorder.RecordSample(context, Id, sample, blocked ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED, true);

            if (blocked)
            {
                throw new AttackBlockedException("Command injection chaining detected");
            }
        }

        /// <summary>
        /// Creates a ProtectRuleSample for attach to the rule
        /// </summary>
        private ProtectRuleSampleDTM CreateSample(string fullCommand, UserInputDTM userInput, int index, bool blocked, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            JRaw details = new JRaw(JsonUtil.SerializeObject(new CmdInjectionDetailsDTM
            {
                Command = fullCommand,
                StartIndex = index,
                EndIndex = fullCommand.Length - 1,
                Input = userInput
            }));

            return new ProtectRuleSampleDTM
            {
                Details = details,
                Blocked = blocked,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };
        }

        /// <summary>
        /// Returns the starting index into the string where a chained command is determined.
        /// Returns -1 if no chaining is detected.
        /// 
        /// Example return values:
        /// echo | xargs rm => 5
        /// </summary>
        public static int IndexOfChaining(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return -1;
            }

            // define the stack used to parse out the string
            Stack<OperandType> operandStack = new Stack<OperandType>();

            // start with our base case
            operandStack.Push(OperandType.Base);

            // check through each character honoring the current context type
            for (int d = 0; d < cmd.Length; /* advanced manually due to variable forwarding */)
            {
                // Base sits at the bottom and is never popped, because pops only happen while a
                // single quote, double quote or arithmetic context is on top, so Peek always has a
                // value.
                switch (operandStack.Peek())
                {
                    case OperandType.Base:
                        // Outside quotes, a delimiter, a backtick or a "$(" that does not open
                        // "$((" ends the scan at that position. For "echo | xargs rm", the '|' at
                        // index 5 is returned.
                        if (!IsDelimiter(cmd[d]) && !IsDollarSignCommand(cmd[d], cmd, d))
                        {
                            var newContextType = DetermineContextType(cmd[d], cmd, d);
                            if (newContextType != OperandType.Base)
                            {
                                operandStack.Push(newContextType);
                            }

                            // Skips the whole "$((" opener, so its '$' and '(' characters are not
                            // examined again.
                            if (newContextType == OperandType.ArithmeticExpression) // Established: $((
                            {
                                d = d + 3;
                            }
                            else
                            {
                                d++;
                            }
                        }
                        else
                        {
                            return d;
                        }
                        break;
                    case OperandType.SingleQuote:
                        // Inside single quotes every character is literal until the closing quote,
                        // so "echo 'a;b'" returns -1.
                        if (IsSingleQuote(cmd[d]))
                        {
                            operandStack.Pop();
                        }
                        d++;
                        break;
                    case OperandType.DlbQuote:
                        // Command substitution still runs inside double quotes, so echo "$(id)"
                        // returns 6, the position of '$'.
                        if (IsDollarSignCommand(cmd[d], cmd, d))
                        {
                            return d;
                        }
                        if (IsDlbQuote(cmd[d]))
                        {
                            operandStack.Pop();
                        }
                        else if (IsArithmeticExpression(cmd, d))
                        {
                            operandStack.Push(OperandType.ArithmeticExpression);
                            d = d + 3;
                            // This break leaves the switch and skips the d++ below, because d has
                            // already moved past "$((".
                            break;
                        }
                        d++;
                        break;
                    case OperandType.Comment:
                        // A comment runs to the end of the line. A newline starts a new command,
                        // so its index is returned, and a comment without a newline gives -1.
                        if (IsEndOfTheLine(cmd[d]))
                        {
                            return d;
                        }
                        d++;
                        break;
                    case OperandType.ArithmeticExpression:
                        // Inside "$((...))", a substitution still counts, a double quote opens a
                        // nested quote context, and "))" closes the expression. For "a $((1+2))
                        // b", the arithmetic context is pushed at 2, popped at 8, and the scan
                        // returns -1.
                        if (IsDollarSignCommand(cmd[d], cmd, d))
                        {
                            return d;
                        }
                        else if (IsDlbQuote(cmd[d]))
                        {
                            operandStack.Push(OperandType.DlbQuote);
                            d++;
                        }
                        else if (IsClosedArithmeticExpression(cmd, d))
                        {
                            operandStack.Pop();
                            d = d + 2;
                        }
                        else
                        {
                            d++;
                        }
                        break;
                    default:
                        // Any other context on top just advances one character.
                        d++;
                        break;
                }
            }

            // Reached when the whole string scans without a hit, including unclosed quotes: "echo
            // 'a;b" returns -1.
            return -1;
        }

        /// <summary>
        /// Returns the OperandType from the character
        /// </summary>
        private static OperandType DetermineContextType(char ch, string cmd, int d)
        {
            if (IsSingleQuote(ch))
            {
                return OperandType.SingleQuote;
            }
            if (IsDlbQuote(ch))
            {
                return OperandType.DlbQuote;
            }
            if (IsCommentIdentifier(ch))
            {
                return OperandType.Comment;
            }
            if (IsArithmeticExpression(cmd, d))
            {
                return OperandType.ArithmeticExpression;
            }
            return OperandType.Base;
        }

        private static bool IsSingleQuote(char ch) => ch == '\'';
        private static bool IsDlbQuote(char ch) => ch == '"';
        private static bool IsCommentIdentifier(char ch) => ch == '#';
        private static bool IsDollarSignCommand(char ch, string cmd, int d)
        {
            // A backtick anywhere counts, as does "$(" unless it opens "$(("; the length check
            // keeps Substring inside the string at the last character.
            return ch == '`'
            || (cmd.Length - d >= 2 && cmd.Substring(d, 2) == "$(" && !IsArithmeticExpression(cmd, d));
        }
        private static bool IsDelimiter(char ch)
        {
            // Covers command separators, pipes and redirection; a newline also counts, because it
            // starts another command.
            return ch == '&'
                || ch == ';'
                || ch == '<'
                || ch == '>'
                || ch == '|'
                || ch == '\n';
        }

        private static bool IsEndOfTheLine(char ch) => ch == '\n';

        /// <summary>
        /// Needs three characters left, so "$((" at the very end still matches, while "$(" there
        /// does not.
        /// </summary>
        private static bool IsArithmeticExpression(string cmd, int d) => (cmd.Length - d >= 3 && cmd.Substring(d, 3) == "$((");

        /// <summary>
        /// Checked only inside an arithmetic context, and needs two characters left.
        /// </summary>
        private static bool IsClosedArithmeticExpression(string cmd, int d) => (cmd.Length - d >= 2 && cmd.Substring(d, 2) == "))");
    }
}
