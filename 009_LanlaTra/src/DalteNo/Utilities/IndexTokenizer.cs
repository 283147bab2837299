/*
 * Walks a string from left to right and returns each successive position of a delimiter, matched
 * ordinally with or without case.
 */
using System;
namespace DalteNo.Utilities
{
	public class IndexTokenizer
	{
		private int m_savePos = 0;
		private string m_string;
		private string m_delim;
		private bool m_caseSensitive = false;

		public IndexTokenizer(string s, string delim) : this(s, delim, false)
		{ }

		public IndexTokenizer(String s, String delim, bool caseSensitive)
		{
			this.m_string = s;
			this.m_delim = delim;
			this.m_caseSensitive = caseSensitive;
		}

		public int GetNextToken()
		{
			if (m_savePos == -1) 
				return -1;

			int tokenPos;

			if (this.m_caseSensitive)
				tokenPos = this.m_string.IndexOf(this.m_delim, this.m_savePos, StringComparison.Ordinal);
			else
				tokenPos = this.m_string.IndexOf(this.m_delim, this.m_savePos, StringComparison.OrdinalIgnoreCase);

			// Resumes after the whole delimiter, so matches never overlap. For example, "a,,b"
			// with "," gives 1, 2, then -1, and it stays at -1 after that.
			this.m_savePos = tokenPos == -1 ? -1 : tokenPos + this.m_delim.Length;

			return tokenPos;
		}
	}
}
