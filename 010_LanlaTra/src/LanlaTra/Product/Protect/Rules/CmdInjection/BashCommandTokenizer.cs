/*
 * Splits a Bash command string into tokens by running a four-state machine over it and returning
 * the boundary offsets gathered in the lexical state object. Tokenize repeatedly calls the handler
 * for the current state. Each handler consumes a step of input, may record a boundary, and returns
 * the next state. The unquoted handlers look for chaining operators first, then backtick and $(
 * style subshells, then quotes, whitespace or ordinary characters. Two stacks keep the state to
 * resume when a subshell closes, so the closing delimiter returns to the state that was active
 * where the subshell opened.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    public class BashCommandTokenizer : ICommandTokenizer
    {
        /// <summary>
        /// Between tokens, inside an unquoted word, or inside single or double quotes; the quote
        /// states decide which characters count as delimiters.
        /// </summary>
        enum State
        {
            ExpectingToken,
            InsideToken,
            InsideSingleQuote,
            InsideDoubleQuote
        }

        /// <summary>
        /// Read and replaced on every loop step; the subshell handlers push this value so it can be
        /// restored on close.
        /// </summary>
        State _currentState;
        readonly CommandTokenizerLexicalState _stringState;

        /// <summary>
        /// ProcessChaining tests this set before the two-character and one-character sets, so
        /// "2&gt;&gt;" is taken whole instead of as "2&gt;" followed by "&gt;".
        /// </summary>
        readonly string[] _threeCharChainingChars = new[] {"0>>", "1>>", "2>>", "$>>"};

        readonly string[] _twoCharChainingChars = new[]
            {"&&", "||", "|&", "0>", "1>", "2>", "$>", ">$", ">>", "<<"};

        readonly char[] _oneCharChainingChars = new[] {';', '&', '|', '<', '>'};
        
        /// <summary>
        /// Pushed by $(, &lt;( and &gt;(; a ')' closes a subshell only while this stack is
        /// non-empty, so nesting of any depth resumes the right state.
        /// </summary>
        readonly Stack<State> _ampReturnStates = new Stack<State>();
        /// <summary>
        /// Holds at most two states: a plain backtick pushes at depth zero, and an escaped backtick
        /// pushes at depth one for a nested subshell.
        /// </summary>
        readonly Stack<State> _backtickReturnStates = new Stack<State>();

        public BashCommandTokenizer(string command)
        {
            _currentState = State.ExpectingToken;
            _stringState = new CommandTokenizerLexicalState(command);
        }

        public List<int> Tokenize()
        {
            // Caps the loop at a million steps, so very long input stops early and returns only
            // the boundaries found so far.
            const int maxLoopIterations = 1000000;
            for (var loopIterations = 0; loopIterations < maxLoopIterations && !_stringState.AtEnd; ++loopIterations)
            {
                switch (_currentState)
                {
                    case State.ExpectingToken:
                        _currentState = ProcessExpectingToken();
                        break;
                    case State.InsideToken:
                        _currentState = ProcessInsideToken();
                        break;
                    case State.InsideSingleQuote:
                        _currentState = ProcessInsideSingleQuote();
                        break;
                    case State.InsideDoubleQuote:
                        _currentState = ProcessInsideDoubleQuote();
                        break;
                    default:
                        throw new ArgumentException($"Unknown state {_currentState}");
                }
            }

            return _stringState.TokenBoundaries;
        }

        /// <summary>
        /// Chaining is tested before subshells and quotes, so a leading ';' or "&amp;&amp;" ends
        /// the previous token even with no whitespace before it.
        /// </summary>
        State ProcessExpectingToken()
        {
            var processResult = ProcessChaining();
            if (processResult is State chainingState)
            {
                return chainingState;
            }

            var subshellBacktickState = ProcessBacktickSubshell();
            if (subshellBacktickState is State sbs)
            {
                return sbs;
            }

            var subshellAmpState = ProcessAmpSubshell();
            if (subshellAmpState is State sas)
            {
                return sas;
            }

            // A backtick at depth two is skipped without returning a state, which can leave the
            // input exhausted before CurrentChar is read.
            if (_stringState.AtEnd)
            {
                return State.ExpectingToken;
            }

            char c = _stringState.CurrentChar;
            if (c == '\'')
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.InsideSingleQuote;
            }

            if (c == '"')
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.InsideDoubleQuote;
            }

            // Any non-space character opens an unquoted word; whitespace is skipped without a
            // boundary.
            if (!char.IsWhiteSpace(c))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.InsideToken;
            }

            _stringState.IncrementOffset(1);
            return State.ExpectingToken;
        }

        /// <summary>
        /// Ends the current word at whitespace, a chaining operator or a subshell delimiter, so
        /// "a;b" yields separate tokens for a and b.
        /// </summary>
        State ProcessInsideToken()
        {
            // consume escaped char
            if (_stringState.Peek('\\'))
            {
                // Skips the backslash and the escaped character without a boundary, so an escaped
                // space, quote or operator stays inside the word.
                _stringState.IncrementOffset(2);
                return State.InsideToken;
            }

            var processResult = ProcessChaining();
            if (processResult is State chainingState)
            {
                return chainingState;
            }

            var subshellBacktickState = ProcessBacktickSubshell();
            if (subshellBacktickState is State sbs)
            {
                return sbs;
            }

            var subshellAmpState = ProcessAmpSubshell();
            if (subshellAmpState is State sas)
            {
                return sas;
            }

            if (_stringState.AtEnd)
            {
                return State.InsideToken;
            }

            // Whitespace closes the word with a boundary; quote characters fall through as
            // ordinary characters, so a"b"c stays one token.
            if (char.IsWhiteSpace(_stringState.CurrentChar))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffset(1);
            return State.InsideToken;
        }

        /// <summary>
        /// Returns null when no operator starts here, which lets the caller go on with its other
        /// checks at the same offset.
        /// </summary>
        State? ProcessChaining()
        {
            // We skip tokens around chaining characters
            if (_stringState.Peek(_threeCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(3);
                return State.ExpectingToken;
            }
            else if (_stringState.Peek(_twoCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(2);
                return State.ExpectingToken;
            }
            else if (_stringState.Peek(_oneCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            return null;
        }

        /// <summary>
        /// With plain backticks, "echo `id`" saves ExpectingToken at the first backtick and
        /// restores it at the second, after "id" has been tokenized.
        /// </summary>
        State? ProcessBacktickSubshell()
        {
            int depth = _backtickReturnStates.Count;

            if (_stringState.Peek("\\`"))
            {
                if (depth == 1)
                {
                    _backtickReturnStates.Push(_currentState);
                    _stringState.IncrementOffsetAndAddBoundary(2);
                    return State.ExpectingToken;
                }

                if (depth == 2)
                {
                    _stringState.IncrementOffsetAndAddBoundary(2);
                    return _backtickReturnStates.Pop();
                }

                // At depth zero an escaped backtick arrives here only from ExpectingToken, because
                // the other callers consume backslash pairs first; here it opens a word.
                if (_currentState == State.ExpectingToken)
                {
                    _stringState.IncrementOffsetAndAddBoundary(2);
                    return State.InsideToken;
                }
            }

            if (_stringState.Peek("`"))
            {
                if (depth == 0)
                {
                    _backtickReturnStates.Push(_currentState);
                    _stringState.IncrementOffsetAndAddBoundary(1);
                    return State.ExpectingToken;
                }

                if (depth == 1)
                {
                    _stringState.IncrementOffsetAndAddBoundary(1);
                    return _backtickReturnStates.Pop();
                }

                // At depth two a plain backtick is passed over without a boundary, and the caller
                // continues with the next character.
                _stringState.IncrementOffset(1);
            }

            return null;
        }

        State? ProcessAmpSubshell()
        {
            int depth = _ampReturnStates.Count;

            if (_stringState.Peek("$(") || _stringState.Peek("<(") || _stringState.Peek(">("))
            {
                _ampReturnStates.Push(_currentState);
                _stringState.IncrementOffsetAndAddBoundary(2);
                return State.ExpectingToken;
            }

            // At depth zero a ')' is an ordinary character for the calling handler.
            if (depth > 0 && _stringState.Peek(')'))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return _ampReturnStates.Pop();
            }

            return null;
        }

        /// <summary>
        /// Single quotes take every character literally, including backslashes, until the next
        /// single quote.
        /// </summary>
        State ProcessInsideSingleQuote()
        {
            if (_stringState.Peek('\''))
            {
                // end single quoting
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            // consume normal char
            _stringState.IncrementOffset(1);
            return State.InsideSingleQuote;
        }

        /// <summary>
        /// Subshells are recognised inside double quotes but chaining operators are not, so ';' or
        /// '|' between double quotes stays literal.
        /// </summary>
        State ProcessInsideDoubleQuote()
        {
            // consume escaped char
            if (_stringState.Peek('\\'))
            {
                // Skipping two characters keeps an escaped double quote from ending the quoted
                // string.
                _stringState.IncrementOffset(2);
                return State.InsideDoubleQuote;
            }

            var subshellBacktickState = ProcessBacktickSubshell();
            if (subshellBacktickState is State sbs)
            {
                return sbs;
            }

            var subshellAmpState = ProcessAmpSubshell();
            if (subshellAmpState is State sas)
            {
                return sas;
            }

            if (_stringState.Peek('"'))
            {
                // Remove delimiter to normalize single and double quotes a bit
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            // consume normal char
            _stringState.IncrementOffset(1);
            return State.InsideDoubleQuote;
        }
    }
}
