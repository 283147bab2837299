using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    /// <summary>
    /// Tokenize commands run in windows cmd.exe in a way that line up with what argv[] would
    /// contain.
    /// <para/>
    /// Windows CreateProcessA and similar API calls take an optional command line string argument
    /// from which the OS constructs argv[] to pass to main(). Many runtimes expose an argv equivalent
    /// to main(). For example, Java and .NET Core.
    /// <para/>
    /// When cmd.exe executes a command, it must first break the command line into its constituent
    /// parts to pass to CreateProcessA. This tokenizer does the equivalent splitting of the command to
    /// break it into similar parts.
    /// <para/>
    /// See this article for the details of general Windows argv splitting rules:
    /// https://docs.microsoft.com/en-us/windows/win32/api/shellapi/nf-shellapi-commandlinetoargvw
    /// <para/>
    /// However, the splitting done in the article is not accurate in cmd.exe. The rules
    /// described here are much more detailed for exactly how spaces are handled in different
    /// cmd.exe contexts:
    /// https://stackoverflow.com/a/4094897
    /// <para/>
    /// As you can see, however, those rules disagree sometimes with what the runtimes agent
    /// sees in its argv[]. For example, CALL foo.exe "a b" splits a and b, into two args in
    /// the .jar CMD's context, whereas the agent sees the whole string as one arg. We attempt
    /// to match the agent's view as much as possible in this translation.
    /// <para/>
    /// Also, see https://ss64.com/nt/syntax-esc.html for info on escaping with ^. Escaping those
    /// chars cause them to be passed directly to the subcommand unchanged or removed entirely.
    /// </summary>
    public class WindowsShellCommandTokenizer : ICommandTokenizer
    {
        /// <summary>
        /// Starts in ExpectingToken and is changed only by Tokenize, so an instance is meant to
        /// tokenize its command once.
        /// </summary>
        private State _currentState;
        /// <summary>
        /// Once any chaining operator is seen this stays true for the rest of the command,
        /// switching escapes from ^x to ^^^x.
        /// </summary>
        private bool _afterChaining;

        /// <summary>
        /// Checked before the two-char list so that "2&gt;&gt;" is consumed whole instead of
        /// matching "2&gt;" and then leaving a lone "&gt;".
        /// </summary>
        private readonly string[] _threeCharChainingChars = new string[]
        {
            "0>>",
            "1>>",
            "2>>",
        };

        /// <summary>
        /// Checked before the one-char list so "&amp;&amp;" or "||" is one operator and not two
        /// single ones.
        /// </summary>
        private readonly string[] _twoCharChainingChars = new string[]
        {
            "&&",
            ">>",
            "<<",
            "||",
            "0>",
            "1>",
            "2>",
        };

        private readonly char[] _oneCharChainingChars = new char[]
        {
            '&',
            '|',
            '<',
            '>'
        };

        private CommandTokenizerLexicalState _stringState;

        public WindowsShellCommandTokenizer(string command)
        {
            _currentState = State.ExpectingToken;
            _stringState = new CommandTokenizerLexicalState(command);
        }

        /// <summary>
        /// Tokenize the passed in command. It was easier to implement as a "DFA",
        /// so this is a state machine.
        /// <para/>
        /// The only states are ExpectingToken, InsideToken, and InsideDoubleQuote. There was
        /// no need for more complicated logic. Unexpected characters are the responsibility
        /// of the subcommand to report syntax errors.
        /// </summary>
        public List<int> Tokenize()
        {
            // This is the "safe mode" loop limit that prevents runaway while loops.
            const int maxIterations = 1000000;
            // Each pass consumes at least one character, so this cap only stops the loop early for
            // commands longer than a million characters.
            for (var i = 0; i < maxIterations; i++)
            {
                if (_stringState.AtEnd)
                {
                    break;
                }

                switch (_currentState)
                {
                    case State.ExpectingToken:
                        _currentState = ProcessExpectingToken();
                        break;
                    case State.InsideToken:
                        _currentState = ProcessInsideToken();
                        break;
                    case State.InsideDoubleQuote:
                        _currentState = ProcessInsideDoubleQuote();
                        break;
                    default:
                        throw new ArgumentException($"Unknown state {_currentState}");
                }
            }

            // Boundaries are the offsets recorded by the IncrementOffsetAndAddBoundary calls, in
            // the order they were reached.
            return _stringState.TokenBoundaries;
        }

        private State ProcessExpectingToken()
        {
            // A ^ escapes the character after it; both start a new token.
            if (!_afterChaining)
            {
                // Skipping 2 takes the ^ and the escaped character, so an escaped & or | never
                // reaches ProcessChaining.
                if (_stringState.Peek('^'))
                {
                    _stringState.IncrementOffsetAndAddBoundary(2);
                    return State.InsideToken;
                }
            }

            // After chaining, a tripled ^ is taken together with the character it escapes.
            if (_afterChaining)
            {
                if (_stringState.Peek("^^^"))
                {
                    // Skipping 4 covers "^^^" plus the escaped character; a single ^ falls through
                    // and is handled as an ordinary token character.
                    _stringState.IncrementOffsetAndAddBoundary(4);
                    return State.InsideToken;
                }
            }

            if (_stringState.Peek('"'))
            {
                // The opening quote gets a boundary here and the closing one in
                // ProcessInsideDoubleQuote, so a quoted run forms one token.
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.InsideDoubleQuote;
            }

            // Chaining is tested before whitespace so that operators split tokens even with no
            // spaces around them.
            var chainingState = ProcessChaining();
            if (chainingState != null)
            {
                _afterChaining = true;
                return (State)chainingState;
            }

            if (IsCmdWhiteSpace(_stringState.CurrentChar))
            {
                // Runs of separators add no boundary, so "a  b" gives the same tokens as "a b".
                _stringState.IncrementOffset(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffsetAndAddBoundary(1);
            return State.InsideToken;
        }

        private State ProcessInsideToken()
        {
            // A ^ escapes the character after it; both stay in the current token.
            if (!_afterChaining)
            {
                if (_stringState.Peek('^'))
                {
                    _stringState.IncrementOffset(2);
                    return State.InsideToken;
                }
            }

            // After chaining, a tripled ^ is taken together with the character it escapes.
            if (_afterChaining)
            {
                if (_stringState.Peek("^^^"))
                {
                    _stringState.IncrementOffset(4);
                    return State.InsideToken;
                }
            }

            // An operator inside a token ends it without needing whitespace first, e.g. "a&b"
            // splits at the &.
            var chainingState = ProcessChaining();
            if (chainingState != null)
            {
                _afterChaining = true;
                return (State)chainingState;
            }

            if (IsCmdWhiteSpace(_stringState.CurrentChar))
            {
                // Only the first separator after a token records a boundary; later ones go through
                // ProcessExpectingToken.
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffset(1);
            return State.InsideToken;
        }

        private State ProcessInsideDoubleQuote()
        {
            if (_stringState.Peek('"'))
            {
                // A doubled quote inside quotes stays in the quoted token instead of closing it,
                // e.g. "a""b" is one token.
                if (_stringState.Peek("\"\""))
                {
                    _stringState.IncrementOffset(2);
                    return State.InsideDoubleQuote;
                }

                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            // Operators and ^ are not checked here, so they stay literal inside quotes; an
            // unclosed quote runs to the end of the command.
            _stringState.IncrementOffset(1);
            return State.InsideDoubleQuote;
        }

        /// <summary>
        /// Returns null when no operator starts at the current offset. A caret right after a two- or
        /// three-char operator is handled at once, before the chaining flag is set; any other next
        /// character is left to ExpectingToken.
        /// </summary>
        private State? ProcessChaining()
        {
            if (_stringState.Peek(_threeCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(3);
                return _stringState.Peek('^') ? ProcessExpectingToken() : State.ExpectingToken;
            }

            if (_stringState.Peek(_twoCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(2);
                return _stringState.Peek('^') ? ProcessExpectingToken() : State.ExpectingToken;
            }

            if (_stringState.Peek(_oneCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            return null;
        }

        /// <summary>
        /// Semicolon, comma and equals separate arguments in cmd.exe just like spaces, so "a,b"
        /// yields two tokens.
        /// </summary>
        private bool IsCmdWhiteSpace(char c)
        {
            if (char.IsWhiteSpace(c))
            {
                return true;
            }

            switch (c)
            {
                case ';':
                case ',':
                case '=':
                    return true;
            }

            return false;
        }

        private enum State
        {
            ExpectingToken,
            InsideToken,
            InsideDoubleQuote,
        }
    }
}
