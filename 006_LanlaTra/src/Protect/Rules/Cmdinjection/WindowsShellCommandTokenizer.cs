using System;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    /// <summary>
    /// Produces token boundary offsets for cmd.exe command lines, handling caret and doubled-quote
    /// escapes.
    /// </summary>
    public class WindowsShellCommandTokenizer : ICommandTokenizer
    {
        // the following don't produce shell arguments but rather add more commands
        // of their own to the running process on the other side of the redirect, so they are
        // worthy of being treated as chaining
        private readonly string[] _threeCharChainingChars = new[] { "0>>", "1>>", "2>>" };
        private readonly string[] _twoCharChainingChars = new[] { "&&", ">>", "<<", "||", "0>", "1>", "2>" };
        private readonly char[] _oneCharChainingChars = new[] { '&', '|', '<', '>' };
        
        private enum State
        {
            ExpectingToken,
            InsideToken,

            //InsideDoubleQuote is really a synonym for "last token extracted was quoted"
            //It only matters if we see ""
            // "" => '"' or '""' => '"' but ""'abc'""""'xyz' => "abc""xyz
            InsideDoubleQuote
        };

        private State _currentState;
        /// <summary>
        /// Once any chaining operator is seen this stays true for the rest of the command,
        /// switching the escape form from "^" to "^^^".
        /// </summary>
        private bool _afterChaining;
        private CommandTokenizerLexicalState _stringState;

        public WindowsShellCommandTokenizer(string command)
        {
            _currentState = State.ExpectingToken;
            _stringState = new CommandTokenizerLexicalState(command);
        }

        public List<int> Tokenize()
        {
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
                    case State.InsideDoubleQuote:
                        _currentState = ProcessInsideDoubleQuote();
                        break;
                    default:
                        throw new System.ArgumentException($"Unknown state {_currentState}");
                }
            }

            return _stringState.TokenBoundaries;
        }

        // in the expecting-token state we advance through chars until we find a potential token
        // we either extract a token or switch states (to quoted)
        // we stay in expecting-token if we don't find a token (whitespaces)
        private State ProcessExpectingToken()
        {
            // cmd.exe de-escape logic one more time, just beause _
            // from the perspective of the callee, cmd.exe is a command just like any other
            // so '^' is only an escape character when it comes after the command. tada!
            if (!_afterChaining && _stringState.Peek('^'))
            {
                // Caret plus the escaped character are consumed together and start a token; e.g.
                // "^&" yields a token, not a chain.
                _stringState.IncrementOffsetAndAddBoundary(2);
                return State.InsideToken;
            }

            // a redundant evaluation, only this time it's extracted after a &, |, etc
            // so we have to expect the '^^^' as an escape
            if (_afterChaining && _stringState.Peek("^^^"))
            {
                // After chaining, "^^^" and the escaped character (4 chars) form one escape.
                _stringState.IncrementOffsetAndAddBoundary(4);
                return State.InsideToken;
            }

            // starting double quotes come in many different forms
            if (_stringState.Peek('"'))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.InsideDoubleQuote;
            }

            // we might not be after chaining char when we reach here
            // but that's okay, because we will have already tried to detect an escape in the above cases
            // so whatever state came before the chaining char will be able to escape the same way
            var chainingStateChange = ProcessChaining();
            if (chainingStateChange.HasValue)
            {
                _afterChaining = true;
                return chainingStateChange.Value;
            }

            // Here '=', ',' and ';' count as separators alongside whitespace.
            if (!IsCmdWhiteSpace(_stringState.CurrentChar))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.InsideToken;
            }

            _stringState.IncrementOffset(1);
            return State.ExpectingToken;
        }

        // in the inside-token state we are known to have started a potential argument
        // we either extract it or continue as part of the same arg
        private State ProcessInsideToken()
        {
            // an escape sequence starting with '^'
            if (!_afterChaining && _stringState.Peek('^'))
            {
                _stringState.IncrementOffset(2);
                return State.InsideToken;
            }

            if (_afterChaining && _stringState.Peek("^^^"))
            {
                _stringState.IncrementOffset(4);
                return State.InsideToken;
            }

            // a chaining character or string occurring inside the current token
            var chainingStateChange = ProcessChaining();
            if (chainingStateChange.HasValue)
            {
                _afterChaining = true;
                return chainingStateChange.Value;
            }

            if (IsCmdWhiteSpace(_stringState.CurrentChar))
            {
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffset(1);
            return State.InsideToken;
        }

        private State ProcessInsideDoubleQuote()
        {
            if (_stringState.Peek('"')) // matches quote and empty quote
            {
                // A doubled quote inside quotes is a literal quote and does not close the string.
                if (_stringState.Peek("\"\"")) // an an escape sequence starting with dbl-quote. ignore the 2nd quote
                {
                    _stringState.IncrementOffset(2);
                    return State.InsideDoubleQuote;
                }

                // The boundary is recorded at the closing quote's offset.
                _stringState.IncrementOffsetAndAddBoundary(1);
                return State.ExpectingToken;
            }

            _stringState.IncrementOffset(1);
            return State.InsideDoubleQuote;
        }

        private State? ProcessChaining()
        {
            // piping, chaining, redirecting, etc
            if (_stringState.Peek(_threeCharChainingChars))
            {
                _stringState.IncrementOffsetAndAddBoundary(3);
                // After a two- or three-char operator a caret right after it is handled at once, as
                // an escape; the single-char branch does not do this.
                return _stringState.Peek('^') ? ProcessExpectingToken() : State.ExpectingToken; // pipe can be followed by a caret immediately. no chaining count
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

        private bool IsCmdWhiteSpace(char c)
        {
            // we have to treat certain whitespace chars as chaining because
            // as tokends they do not quality as arugments

            // these _are_ treated as chaining, because they're broken out of the args
            // in the command by the peek() methods
            // treating both as chaining is the easiest way to ensure that we process
            // the surrouning tokens as individual tokens

            return char.IsWhiteSpace(c) || c == '=' || c == ',' || c == ';';
        }
    }
}
