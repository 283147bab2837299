/*
 * Scans a shell command line one character at a time with a four-state machine (between tokens,
 * inside a bare word, inside single quotes, inside double quotes) and records boundary offsets for
 * words, operators and substitution markers in the shared lexical state. Each Process method
 * inspects the current position, advances the offset and returns the next state, and Tokenize
 * stores that state and loops until the input ends. In the unquoted states, chaining and
 * redirection operators, backticks and $( <( >( are tested before ordinary characters. Two stacks
 * remember which state to resume when a substitution closes. An instance is single-use, because
 * its offset and stacks are never reset.
 */
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class BashCommandTokenizer : ICommandTokenizer
    {
        /// <summary>
        /// Longer operators are tried first, so 2&gt;&gt; is taken whole rather than split into
        /// 2&gt; and &gt;.
        /// </summary>
        private readonly string[] _threeCharChainingChars = new string[] { "0>>", "1>>", "2>>", "$>>" };
        private readonly string[] _twoCharChainingChars = new string[] { "&&", "||", "|&", "0>", "1>", "2>", "$>", ">$", ">>", "<<" };
        private readonly char[] _oneCharChainingChars = new char[] { ';', '&', '|', '<', '>' };

        private enum State
        {
            ExpectingToken,
            InsideToken,
            InsideSingleQuote,
            InsideDoubleQuote
        }

        /// <summary>
        /// Holds the resume states for $( &lt;( &gt;( groups; a ) only closes a group while this
        /// stack is non-empty, so a stray ) is ordinary text.
        /// </summary>
        private readonly Stack<State> _ampReturnStates = new Stack<State>();
        /// <summary>
        /// Its count is the backtick nesting level: 0 outside, 1 inside `...`, and 2 inside an
        /// escaped \` within that.
        /// </summary>
        private readonly Stack<State> _backtickReturnStates = new Stack<State>();
        private State _currentState;
        private readonly CommandTokenizerLexicalState _stringState;

        public BashCommandTokenizer(string command)
        {
            _currentState = State.ExpectingToken;
            _stringState = new CommandTokenizerLexicalState(command);
        }

        public List<int> Tokenize()
        {
            // Caps the loop at one million steps, so a step that failed to advance could not spin
            // forever.
            var maxCount = 1000000;
            for (var i = 0; i < maxCount && !_stringState.AtEnd; i++)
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
                        throw new System.ArgumentException($"Unknown state {_currentState}");
                }
            }

            // Offsets appear in ascending order because the read offset only moves forward, and
            // the list is the lexical state's own instance.
            return _stringState.TokenBoundaries;
        }

        private State ProcessExpectingToken()
        {
            var chainingStateChange = ProcessChaining();
            if(chainingStateChange.HasValue)
                return chainingStateChange.Value;

            var backtickStateChange = ProcessBacktickSubshell();
            if (backtickStateChange.HasValue)
                return backtickStateChange.Value;

            var ampStateChange = ProcessAmpSubshell();
            if (ampStateChange.HasValue)
                return ampStateChange.Value;

            // Backtick handling can consume the last character while returning no state change, so
            // the end is rechecked before CurrentChar is read.
            if (_stringState.AtEnd)
                return State.ExpectingToken;

            var c = _stringState.CurrentChar;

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

            if (!char.IsWhiteSpace(c))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.InsideToken;
            }

            _stringState.IncrementOffset(1);
            return State.ExpectingToken;
        }

        private State ProcessInsideToken()
        {
            // A backslash escapes the next character and both are skipped, so \; is not treated as
            // an operator.
            if (_stringState.Peek('\\'))
            {
                _stringState.IncrementOffset(2);
                return State.InsideToken;
            }

            // Inside a word an operator both ends the word and gets its own boundary: for ls;id
            // the boundaries are 0 (l), 2 (;) and 3 (i).
            var chainingStateChange = ProcessChaining();
            if (chainingStateChange.HasValue)
                return chainingStateChange.Value;

            var backtickStateChange = ProcessBacktickSubshell();
            if (backtickStateChange.HasValue)
                return backtickStateChange.Value;

            var ampStateChange = ProcessAmpSubshell();
            if (ampStateChange.HasValue)
                return ampStateChange.Value;

            if (_stringState.AtEnd)
                return State.InsideToken;

            if (char.IsWhiteSpace(_stringState.CurrentChar))
            {
                // The boundary is the offset of the whitespace that ends the word; for ls -l the
                // result is 0, 2 and 3.
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffset(1);
            return State.InsideToken;
        }

        private State? ProcessChaining()
        {
            if (_stringState.Peek(_threeCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(3);
                return State.ExpectingToken;
            }

            if (_stringState.Peek(_twoCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(2);
                return State.ExpectingToken;
            }

            if (_stringState.Peek(_oneCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            return null;
        }

        private State? ProcessBacktickSubshell()
        {
            // An unescaped backtick opens at depth 0 and closes at depth 1, and an escaped one
            // opens at depth 1 and closes at depth 2.
            var currentDepth = _backtickReturnStates.Count;

            if (_stringState.Peek("\\`"))
            {
                if (currentDepth == 1) // do not extract a token - push return state and back out
                {
                    _backtickReturnStates.Push(_currentState);
                    _stringState.IncrementOffsetAndAddBoundary(2);
                    return State.ExpectingToken;
                }

                if (currentDepth == 2) // do not extract a token - pop return state and back out
                {
                    _stringState.IncrementOffsetAndAddBoundary(2);
                    return _backtickReturnStates.Pop();
                }

                // At any other depth, an escaped backtick between tokens starts a new word that
                // includes both characters.
                if (_currentState == State.ExpectingToken)
                {
                    _stringState.IncrementOffsetAndAddBoundary(2);
                    return State.InsideToken;
                }
            }

            if (_stringState.Peek("`"))
            {
                if (currentDepth == 0) // do not extract a token - push return state and back out
                {
                    _backtickReturnStates.Push(_currentState);
                    _stringState.IncrementOffsetAndAddBoundary(1);
                    return State.ExpectingToken;
                }

                if (currentDepth == 1) // do not extract a token - pop return state and back out
                {
                    _stringState.IncrementOffsetAndAddBoundary(1);
                    return _backtickReturnStates.Pop();
                }

                // otherwise simply increment the offset
                _stringState.IncrementOffset(1);
            }

            // return null to indicate not-a-state-change
            return null;
        }

        private State? ProcessAmpSubshell()
        {
            var currentDepth = _ampReturnStates.Count;

            // Each opener pushes the current state, so after the matching ) the tokenizer resumes
            // where it was; for "$(id)" it returns to the double-quote state.
            if (_stringState.Peek("$(") || _stringState.Peek("<(") || _stringState.Peek(">("))
            {
                _ampReturnStates.Push(_currentState);
                _stringState.IncrementOffsetAndAddBoundary(2);
                return State.ExpectingToken;
            }

            if (currentDepth > 0 && _stringState.Peek(')'))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return _ampReturnStates.Pop();
            }

            return null;
        }

        private State ProcessInsideSingleQuote()
        {
            // Single quotes allow no escapes or substitutions, so only the closing quote ends this
            // state.
            if (_stringState.Peek('\''))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffset(1);
            return State.InsideSingleQuote;
        }

        private State ProcessInsideDoubleQuote()
        {
            if (_stringState.Peek('\\'))
            {
                // Backslash escapes work inside double quotes too, so \" does not close the
                // string.
                _stringState.IncrementOffset(2);
                return State.InsideDoubleQuote;
            }

            // Substitutions are still recognised inside double quotes, while chaining operators
            // are not checked here and count as plain text.
            var backtickStateChange = ProcessBacktickSubshell();
            if (backtickStateChange.HasValue)
                return backtickStateChange.Value;

            var ampStateChange = ProcessAmpSubshell();
            if (ampStateChange.HasValue)
                return ampStateChange.Value;

            if (_stringState.Peek('"'))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffset(1);
            return State.InsideDoubleQuote;
        }
    }
}
