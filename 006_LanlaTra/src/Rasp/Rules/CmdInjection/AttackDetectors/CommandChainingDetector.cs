/*
 * Scans a command string with a stack of shell-like lexical states. It returns the index of the
 * first separator, command substitution or comment-ending newline, or -1 if there is none.
 * FindInjection uses this only as a gate. When chaining is found and tracked inputs exist, it adds
 * a chained-command finding and marks the first input effective. It then returns that input
 * whether or not its value appears in the command.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors
{    
    public class CommandChainingDetector : ICommandAttackDetector
    {
        public UserInputDTM FindInjection(RequestContext request, string fullCommand, List<UserInputDTM> inputs,
            List<Finding> findings)
        {
            if (IndexOfChaining(fullCommand) == -1)
            {
                return null;
            }

            if (inputs == null || inputs.Count == 0)
            {
                return null;
            }

            findings.Add(Finding.DETECT_CHAINED_COMMANDS);
            
            // This sets Effective on the caller's shared DTM object, not on a copy made here.
            var input1 = inputs[0];
            input1.Effective = true;
            return input1;
        }

        public static int IndexOfChaining(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) {
                return -1;
            }

            // Command is the bottom state. Quote, double-quote, comment and arithmetic states are
            // pushed on top and popped when they close, so after "))" inside double quotes the
            // scan returns to DoubleQuote.
            var states = new Stack<CommandState>();
            states.Push(CommandState.Command);
            var i = 0;
            while (i < cmd.Length) {
                switch (states.Peek()) {
                    case CommandState.Command:
                        // In unquoted text, any of newline, &, ;, <, >, | or a backtick ends the
                        // scan, and so does "$(" unless it begins "$((". For example, "ls;id"
                        // returns 2.
                        if (IsSeparator(cmd[i]) || HasSubstitutionAt(cmd[i], cmd, i)) {
                            return i;
                        }
                        var commandState = GetNextCommandState(cmd[i], cmd, i);
                        if (commandState != CommandState.Command) {
                            states.Push(commandState);
                        }
                        // All three characters of "$((" are skipped so that its parentheses are
                        // not read again.
                        if (commandState == CommandState.Arithmetic) {
                            i += 3;
                        }
                        else {
                            i++;
                        }
                        break;
                    // Inside single quotes everything is ignored until the closing quote, so "echo
                    // 'a;b'" returns -1.
                    case CommandState.Quote:
                        if (IsSingleQuote(cmd[i])) {
                            states.Pop();
                        }
                        i++;
                        break;
                    // Inside double quotes, separators are ignored but substitutions still count.
                    // For example, echo "$(id)" returns 6, the index of the $.
                    case CommandState.DoubleQuote:
                        if (HasSubstitutionAt(cmd[i], cmd, i)) {
                            return i;
                        }
                        if (IsDoubleQuote(cmd[i])) {
                            states.Pop();
                            i++;
                        }
                        else if (HasArithmeticStartAt(cmd, i)) {
                            states.Push(CommandState.Arithmetic);
                            i += 3;
                        }
                        else {
                            i++;
                        }
                        break;
                    // After '#' the rest of the line is a comment. A newline returns its index
                    // because it starts a new command.
                    case CommandState.Comment:
                        if (IsNewline(cmd[i])) {
                            return i;
                        }
                        i++;
                        break;
                    case CommandState.Arithmetic:
                        if (HasSubstitutionAt(cmd[i], cmd, i)) {
                            return i;
                        }
                        // A double quote pushes DoubleQuote, and the i++ below consumes the quote.
                        // "))" pops the state and skips both characters.
                        if (IsDoubleQuote(cmd[i])) {
                            states.Push(CommandState.DoubleQuote);
                        }
                        else if (HasArithmeticEndAt(cmd, i)) {
                            states.Pop();
                            i += 2;
                            break;
                        }
                        i++;
                        break;
                }
            }
            // Also reached when the string ends inside an unclosed quote, comment or arithmetic
            // state.
            return -1;
        }

        private static CommandState GetNextCommandState(char c, string cmd, int offset) {
            if (IsSingleQuote(c)) {
                return CommandState.Quote;
            }
            if (IsDoubleQuote(c)) {
                return CommandState.DoubleQuote;
            }
            if (IsComment(c)) {
                return CommandState.Comment;
            }
            if (HasArithmeticStartAt(cmd, offset)) {
                return CommandState.Arithmetic;
            }
            return CommandState.Command;
        }

        private static bool IsSingleQuote(char c) {
            return c == '\'';
        }

        private static bool IsDoubleQuote(char c) {
            return c == '\"';
        }

        private static bool IsComment(char c) {
            return c == '#';
        }

        private static bool HasSubstitutionAt(char c, string cmd, int offset) {
            if (c == '`') {
                return true;
            }
            // "$(" counts as substitution only when it is not the start of the arithmetic opener
            // "$((".
            if (cmd.Length - offset >= 2 && cmd.Substring(offset, 2) == "$(" &&
                !HasArithmeticStartAt(cmd, offset)) {
                return true;
            }
            return false;
        }

        private static bool IsSeparator(char c) {
            switch (c) {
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

        private static bool IsNewline(char c) {
            return c == '\n';
        }

        private static bool HasArithmeticStartAt(string cmd, int offset) {
            if (cmd.Length - offset >= 3 && cmd.Substring(offset, 3) == "$((") {
                return true;
            }
            return false;
        }

        private static bool HasArithmeticEndAt(string cmd, int offset) {
            if (cmd.Length - offset >= 2 && cmd.Substring(offset, 2) == "))") {
                return true;
            }           
            return false;
        }
    }
}
