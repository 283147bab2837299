/*
 * Holds the command text, a forward-only read offset and the list of recorded boundary offsets for
 * one tokenizer run, and offers bounds-checked lookahead. Each tokenizer creates one instance per
 * command and drives it with Peek calls followed by IncrementOffset or
 * IncrementOffsetAndAddBoundary.
 */
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CommandTokenizerLexicalState
    {
        //sets when the last token was extracted, and after each chaining char
        public List<int> TokenBoundaries { get; }

        public CommandTokenizerLexicalState(string command)
        {
            _command = command;
            _length = command.Length;
            TokenBoundaries = new List<int>();
        }

        private readonly string _command;
        private readonly int _length;

        private int _offset;
        public bool AtEnd => _offset >= _length;

        /// <summary>
        /// Throws past the end, so callers must check AtEnd before reading.
        /// </summary>
        public char CurrentChar => _command[_offset];

        public bool Peek(char c)
        {
            return _offset < _command.Length && _command[_offset] == c;
        }

        public bool Peek(params char[] chars)
        {
            for (var i = 0; i < chars.Length; i++)
            {
                if (Peek(chars[i]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matches only if the whole string fits before the end, so Peek("0&gt;&gt;") is false at
        /// the last two characters; an empty string always matches.
        /// </summary>
        public bool Peek(string str)
        {
            for (var i = 0; i < str.Length; i++)
            {
                var newOffset = _offset + i;
                if (newOffset >= _length || _command[newOffset] != str[i])
                    return false;
            }

            return true;
        }

        public bool Peek(params string[] strings)
        {
            for (var i = 0; i < strings.Length; i++)
            {
                if (Peek(strings[i]))
                    return true;
            }

            return false;
        }

        public void IncrementOffset(int count = 1)
        {
            // Clamps the offset at the length, so a two-character skip over a trailing backslash
            // lands exactly on AtEnd rather than beyond it.
            if (_offset + count < _length)
                _offset += count;
            else
                _offset = _length;
        }

        public void IncrementOffsetAndAddBoundary(int count = 1)
        {
            // No boundary is recorded once the end is reached, so every stored boundary is a valid
            // index into the command.
            if (_offset < _length)
                TokenBoundaries.Add(_offset);

            IncrementOffset(count);
        }
    }
}
