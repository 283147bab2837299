/*
 * Holds cursor state for scanning a command string one position at a time. It keeps a read offset
 * clamped to the string length, offers lookahead Peek checks that never move the offset, and
 * collects offsets recorded as token boundaries. Callers should test AtEnd before reading
 * CurrentChar.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    public class CommandTokenizerLexicalState
    {
        /// <summary>
        /// Each recorded value lies in [0, length), because IncrementOffsetAndAddBoundary adds
        /// nothing once the offset reaches the end.
        /// </summary>
        public List<int> TokenBoundaries { get; }

        private readonly string _command;
        private readonly int _length;
        private int _offset;

        public CommandTokenizerLexicalState(string command)
        {
            _command = command;
            _length = command.Length;
            TokenBoundaries = new List<int>();
        }

        public bool AtEnd => _offset >= _length;

        /// <summary>
        /// Indexes the string directly, so it throws when AtEnd is true.
        /// </summary>
        public char CurrentChar => _command[_offset];

        public bool Peek(char c)
        {
            return _offset < _command.Length && _command[_offset] == c;
        }

        public bool Peek(params char[] chars)
        {
            for (var i = 0; i < chars.Length; ++i)
            {
                if (Peek(chars[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For "a &amp;" with offset 2, Peek("&amp;&amp;") returns false because position 3 is past
        /// the end. An empty str returns true.
        /// </summary>
        public bool Peek(string str)
        {
            for (var i = 0; i < str.Length; ++i)
            {
                var currentPos = _offset + i;
                if (currentPos >= _length)
                {
                    return false;
                }

                if (_command[currentPos] != str[i])
                {
                    return false;
                }
            }

            return true;
        }

        public bool Peek(params string[] strings)
        {
            for (var i = 0; i < strings.Length; ++i)
            {
                if (Peek(strings[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The offset is clamped rather than overrun. With length 5 and offset 3, a count of 4
        /// gives 7, which is not below 5, so the offset becomes 5 and AtEnd is true.
        /// </summary>
        public void IncrementOffset(int count = 1)
        {
            if (_offset + count < _length)
            {
                _offset += count;
            }
            else
            {
                _offset = _length;
            }
        }

        public void IncrementOffsetAndAddBoundary(int count = 1)
        {
            // The boundary recorded is where the consumed span starts, taken before advancing.
            var start = _offset;

            if (start < _length)
            {
                TokenBoundaries.Add(_offset);
            }

            IncrementOffset(count);
        }
    }
}
