/*
 * Detects shell command chaining in commands the application runs. OnCommandExecuted joins the
 * file name and arguments into one command line. FindInjection then finds the first chaining
 * point, either through the AgentLib wrapper or the local IndexOfChaining scanner. A hit is
 * recorded as a sample and, in blocking mode, the call is stopped with AttackBlockedException.
 * Configure must run first: Mode starts as OFF, and Configure decides between the two analysis
 * paths through _useAgentLib and _protectAgentLib.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    public class CmdInjectionSemanticChainedCommandsProtectRule : ICmdInjectionProtectRule, IConfigurableProtectRule
    {

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        /// <summary>
        /// Set only by TryCreate in Configure, and used only while _useAgentLib is true.
        /// </summary>
        private IProtectAgentLib _protectAgentLib;
        /// <summary>
        /// True only after Configure has read the feature flag and created the AgentLib wrapper;
        /// otherwise the local IndexOfChaining scanner is used.
        /// </summary>
        private bool _useAgentLib;

        private static readonly ILogger Logger = NLogManager.CreateLogger("CmdInjectionSemanticChainedCommandsProtectRule");

        /// <summary>
        /// Used as part of the mode setting key, for exclusion lookups, in recorded samples and in
        /// the block message.
        /// </summary>
        public string Id => "cmd-injection-semantic-chained-commands";

        /// <summary>
        /// Starts as OFF, so OnCommandExecuted does nothing until Configure has run.
        /// </summary>
        public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

        public CmdInjectionSemanticChainedCommandsProtectRule(
            IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager,
            IHttpUtility httpUtility,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectDataSanitizer protectDataSanitizer,
            IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _protectDataSanitizer = protectDataSanitizer;
            _ruleExclusionManager = ruleExclusionManager;
            _httpUtility = httpUtility;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            _ruleModeEvaluator = ruleModeEvaluator;
        }

        public void Configure()
        {
            // The setting key embeds the same text as Id, and the evaluator receives both.
            ProtectionMode mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection-semantic-chained-commands.mode", Id);
            Mode = mode;
            bool useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            _useAgentLib = useAgentLib;
            if (useAgentLib)
            {
                Logger.Trace("Cmd Injection Semantic Chained analysis configured to use AgentLib.");
                // On success the wrapper is kept and _useAgentLib stays true.
                if (_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    return;
                }

                Logger.Warn("Failed to create AgentLib. Cmd Injection Semantic Chained analysis will use agent analysis.");
                // Falls back to local analysis so later calls never use an AgentLib that was not
                // created.
                _useAgentLib = false;
            }
        }


        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            // Skips only when both parts are null or empty; a single empty part still gets
            // checked.
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                return;
            }

            IThreadData threadData = _threadDataContainer.ThreadData;
            // Excluded requests or stacks end the check before any command text is built or
            // scanned.
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }
            Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");
            // Avoids a double space: "ls" with "-la" gives "ls -la", and "ls" with " -la" also
            // gives "ls -la". A null arguments value gives "ls " with a trailing space.
            string whitespace = arguments != null && arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
            string fullCommand = $"{fileName}{whitespace}{arguments}";
            FindInjection(ProtectInfo.Create(threadData), fullCommand, stack);
        }


        private void FindInjection(ProtectInfo protectInfo, string fullCommand, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (string.IsNullOrEmpty(fullCommand))
            {
                return;
            }

            int chainingIndex;
            if (_useAgentLib)
            {
                // The AgentLib result is cast to int; any negative value means no chaining was
                // found, matching the -1 of IndexOfChaining.
                chainingIndex = (int)_protectAgentLib.GetIndexOfChainedCommand(fullCommand);
                Logger.Trace($"{nameof(OnCommandExecuted)}: Cmd '{fullCommand}' via AgentLib. Result: {chainingIndex}");
                if (chainingIndex < 0)
                {
                    return;
                }
            }
            else
            {
                chainingIndex = IndexOfChaining(fullCommand);
                if (chainingIndex < 0)
                {
                    return;
                }
            }

            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // When no request input contains the command, an UNKNOWN input holding the whole
            // command is reported instead.
            if (!ProtectHelper.TryFindMatchingInput(_httpUtility, protectInfo.RequestData, fullCommand, out UserInputDTM input))
            {
                input = new UserInputDTM()
                {
                    Type = UserInputType.UNKNOWN,
                    Name = string.Empty,
                    Value = fullCommand,
                };
            }

            input.Applicable = true;
            input.ConfirmedAttack = true;
            // The attack counts as effective only when it is not blocked.
            input.Effective = !shouldBlock;
            input.Time = DateTime.UtcNow;
            ProtectRuleSampleDTM sample = BuildReport(fullCommand, input, chainingIndex, shouldBlock, stack);

            RuleAttackResult result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
            // The sample is recorded before the exception is thrown, so blocked attacks are
            // reported too.
            _sampleRecorder.RecordSample(protectInfo, Id, sample, result, true);
            if (shouldBlock)
            {
                // The exception propagates to the caller that was about to run the command.
                throw new AttackBlockedException("Command injection chaining detected by " + Id);
            }
        }

        private ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, int chainingIndex, bool shouldBlock, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The reported range runs from the chaining point to the end of the command: for "ls;
            // rm x" it is 2 to 8.
            var commandInjectionDetails = new CmdInjectionDetailsDTM(fullCommand)
            {
                StartIndex = chainingIndex,
                EndIndex = fullCommand.Length,
                Input = input,
            };

            // The sanitized details are serialized once and wrapped in JRaw, so the JSON is
            // embedded as is rather than serialized again.
            var detailsJson = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(commandInjectionDetails)));

            return new ProtectRuleSampleDTM()
            {
                Details = detailsJson,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
        }

        /// <summary>
        /// Returns the index of the first character that chains or substitutes a command, or -1 if
        /// none is found. Example: "ls; rm x" returns 2, "echo 'a;b'" returns -1, and "echo
        /// \"$(id)\"" returns 6.
        /// </summary>
        public static int IndexOfChaining(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return -1;
            }

            // The top of the stack is the current context. Command stays at the bottom and is
            // never popped, so Peek always has a value.
            var states = new Stack<CommandState>();
            states.Push(CommandState.Command);
            for (var i = 0; i < cmd.Length;)
            {
                var pivot = cmd[i];

                switch (states.Peek())
                {
                    case CommandState.Command:
                        // Outside quotes, any of &, ;, |, <, > or newline, a backtick, or "$(" not
                        // followed by "(" ends the scan at that index.
                        if (IsSeparator(pivot) || HasSubstitutionAt(pivot, cmd, i))
                        {
                            return i;
                        }

                        var state = GetNextCommandState(pivot, cmd, i);
                        if (state != CommandState.Command)
                        {
                            states.Push(state);
                        }

                        // For "echo $((1+2))", the scan pushes Arithmetic at index 5 and jumps to
                        // index 8, past the opening "$((".
                        if (state == CommandState.Arithmetic)
                        {
                            i += 3; // Skip "$(("
                        }
                        else
                        {
                            ++i;
                        }
                        continue;

                    case CommandState.Quote:
                        // Inside single quotes every character is literal, and only the next
                        // single quote closes the quote.
                        if (IsSingleQuote(pivot))
                        {
                            states.Pop();
                        }
                        ++i;
                        continue;

                    case CommandState.DoubleQuote:
                        if (HasSubstitutionAt(pivot, cmd, i))
                        {
                            return i;
                        }
                        // A double quote preceded by a backslash stays inside the string. Here i
                        // is always above 0 because the opening quote has already been consumed.
                        if (IsDoubleQuote(pivot) && i > 0 && cmd[i - 1] != '\\')
                        {
                            states.Pop();
                            ++i;
                            continue;
                        }
                        // Arithmetic inside double quotes is tracked so that its own quotes and
                        // "))" are handled in that context.
                        if (HasArithmeticStartAt(cmd, i))
                        {
                            states.Push(CommandState.Arithmetic);
                            i += 3; // Skip "$(("
                            continue;
                        }
                        ++i;
                        continue;
                    case CommandState.Comment:
                        // A comment hides everything up to the next newline. That newline is
                        // returned as the chaining point, so "ls # x\nrm" returns 6.
                        if (!IsNewline(pivot))
                        {
                            ++i;
                            continue;
                        }
                        return i;
                    case CommandState.Arithmetic:
                        // Backticks and "$(" still count as substitution inside arithmetic.
                        if (HasSubstitutionAt(pivot, cmd, i))
                        {
                            return i;
                        }
                        else if (IsDoubleQuote(pivot))
                        {
                            // The opening quote is consumed by the ++i below. The DoubleQuote case
                            // then handles everything up to the closing quote.
                            states.Push(CommandState.DoubleQuote);
                        }
                        else if (HasArithmeticEndAt(cmd, i))
                        {
                            // Leaves arithmetic and skips both parentheses, which returns to
                            // whatever context was open before it.
                            states.Pop();
                            i += 2; // Skip "))"
                            continue;
                        }
                        ++i;
                        continue;
                }
            }

            // Reaching the end inside an unclosed quote, comment or arithmetic expansion also
            // gives -1.
            return -1;
        }

        /// <summary>
        /// The checks run in order: single quote, double quote, '#', then "$((". Any other
        /// character keeps the Command state.
        /// </summary>
        private static CommandState GetNextCommandState(char c, string cmd, int offset)
        {
            if (IsSingleQuote(c))
            {
                return CommandState.Quote;
            }
            else if (IsDoubleQuote(c))
            {
                return CommandState.DoubleQuote;
            }
            else if (IsComment(c))
            {
                return CommandState.Comment;
            }
            else if (HasArithmeticStartAt(cmd, offset))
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
            return c == '\"';
        }

        private static bool IsComment(char c)
        {
            return c == '#';
        }

        private static bool HasSubstitutionAt(char c, string cmd, int offset)
        {
            switch (c)
            {
                case '`':
                {
                    return true;
                }
                default:
                {
                    int remaining = cmd.Length - offset;
                    const int ChainingStringLen = 2; // length of "$("
                    // Excluding "$((" keeps arithmetic expansion from being reported as command
                    // substitution; the length check keeps Substring inside the string.
                    if (remaining >= ChainingStringLen && cmd.Substring(offset, ChainingStringLen) == "$(" && !HasArithmeticStartAt(cmd, offset))
                    {
                        return true;
                    }
                    break;
               }
            }

            return false;
        }

        private static bool IsSeparator(char c)
        {
            // Newline is listed here, so in the Command state it ends the scan directly; Comment
            // state checks it separately through IsNewline.
            switch (c)
            {
                case '&':
                case '\n':
                case ';':
                case '<':
                case '>':
                case '|':
                    return true;
            }

            return false;
        }

        private static bool IsNewline(char c)
        {
            return c == '\n';
        }

        private static bool HasArithmeticStartAt(string cmd, int offset)
        {
            int remaining = cmd.Length - offset;
            const int ArithmeticStartLen = 3; // length of "$(("
            // Returns false when fewer than three characters remain, so Substring never reads past
            // the end.
            return remaining >= ArithmeticStartLen && cmd.Substring(offset, ArithmeticStartLen) == "$((";
        }

        private static bool HasArithmeticEndAt(string cmd, int offset)
        {
            int remaining = cmd.Length - offset;
            const int ArithmeticStartLen = 2; // length of "))"
            // Matches the two closing parentheses of an arithmetic expansion, with the same bounds
            // check as the start test.
            return remaining >= ArithmeticStartLen && cmd.Substring(offset, ArithmeticStartLen) == "))";
        }
    }
}
