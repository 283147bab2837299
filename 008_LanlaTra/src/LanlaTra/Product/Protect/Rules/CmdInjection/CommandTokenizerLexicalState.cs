/*
 * Holds a forward-only cursor over one command string for a tokenizer. Callers test the upcoming
 * text with the Peek overloads and move forward with IncrementOffset.
 * IncrementOffsetAndAddBoundary also records where a token starts, and those offsets collect in
 * TokenBoundaries. The offset is clamped to the command length, so AtEnd becomes true rather than
 * the offset running past the end.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    public class CommandTokenizerLexicalState
    {
        private readonly string _command;
        private readonly int _length;
        private int _offset;

        public List<int> TokenBoundaries { get; }

        public CommandTokenizerLexicalState(string command)
        {
            _command = command;
            _length = command.Length;
            TokenBoundaries = new List<int>();
        }

        public bool AtEnd => _offset >= _length;

        /// <summary>
        /// There is no bounds check here, so callers must test AtEnd first, or the read throws at
        /// the end of the command.
        /// </summary>
        public char CurrentChar => _command[_offset];

        public bool Peek(char c) => _offset < _command.Length && _command[_offset] == c;

        public bool Peek(params char[] chars)
        {
            for (var i = 0; i < chars.Length; i++)
            {
                if (Peek(chars[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An empty string matches at any offset, including the end.
        /// </summary>
        public bool Peek(string str)
        {
            for (var i = 0; i < str.Length; i++)
            {
                var peekOffset = _offset + i;
                if (peekOffset >= _length)
                {
                    return false;
                }

                if (_command[peekOffset] != str[i])
                {
                    return false;
                }
            }

            return true;
        }

        public bool Peek(params string[] strings)
        {
            for (var i = 0; i < strings.Length; i++)
            {
                if (Peek(strings[i]))
                {
                    return true;
                }
            }

            return false;
        }

        public void IncrementOffset(int count = 1)
        {
            // Clamps instead of overshooting: at offset 5 of a 7-char command, a count of 3 sets
            // the offset to 7, not 8.
            if (_offset + count >= _length)
            {
                _offset = _length;
                return;
            }

            _offset += count;
        }

        // NOTE: this adds the token
        public void IncrementOffsetAndAddBoundary(int count = 1)
        {
            var toks = _offset;
            var end = _length;

            // No boundary is recorded once the end is reached, so every stored offset is a valid
            // index into the command.
            if (toks < end)
            {
                TokenBoundaries.Add(_offset);
            }

            IncrementOffset(count);
        }
    }
}
