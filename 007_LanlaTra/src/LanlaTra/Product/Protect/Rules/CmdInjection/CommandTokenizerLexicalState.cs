using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
	/// <summary>
	/// Walks a command string by offset and records where tokens start, for a tokenizer to drive.
	/// </summary>
	public class CommandTokenizerLexicalState
	{
		private readonly string _command;
		private readonly int _length;
		private int _offset;

		public CommandTokenizerLexicalState(string command)
		{
			_command = command;
			_length = command.Length;
			TokenBoundaries = new List<int>();
		}

		public List<int> TokenBoundaries { get; }

		public bool AtEnd => _offset >= _length;

		/// <summary>
		/// Throws when AtEnd is true, so callers must check AtEnd before reading.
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
					return true;
			}
			return false;
		}

		public bool Peek(string str)
		{
			for (var i = 0; i < str.Length; ++i)
			{
				var compareIndex = _offset + i;
				// Comparison is ordinal and case-sensitive; a string running past the end never
				// matches.
				if (compareIndex >= _length || _command[compareIndex] != str[i])
					return false;
			}
			return true;
		}

		public bool Peek(params string[] strings)
		{
			for (var i = 0; i < strings.Length; ++i)
			{
				if (Peek(strings[i]))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Advances the offset by the given count without passing the end of the command.
		/// </summary>
		public void IncrementOffset(int count = 1)
		{
			// Clamps at the length, so AtEnd becomes true and the offset never passes the end.
			if (_offset + count < _length)
				_offset += count;
			else
				_offset = _length;
		}

		/// <summary>
		/// Records the current offset as a token boundary, unless the end of the command has been reached,
		/// then advances the offset by the given count.
		/// </summary>
		public void IncrementOffsetAndAddBoundary(int count = 1)
		{
			var start = _offset;
			var end = _length;
			// Runs at most once because of the break: a boundary is added only while the offset is
			// inside the command.
			while (start < end)
			{
				TokenBoundaries.Add(_offset);
				break;
			}
			IncrementOffset(count);
		}
	}
}
