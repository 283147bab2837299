/*
 * Finds the first occurrence of a string in text split on CRLF breaks. It returns each line,
 * numbered from 1, starting with the line that holds the start of the match and ending with the
 * line where the match ends.
 */
namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
	using System;
	using System.Collections.Generic;

	public class TextFileLineParser : ITextFileLineParser
	{
		#region Members

		private static readonly string[] EmptyArray = new string[] { };
		private readonly string _content;
		private string[] _lines;

		public string[] FileLines
		{
			get
			{
				// Lines are split once and cached; null content gives an empty array.
				return _lines ?? (_lines = _content == null ? EmptyArray : _content.Split(new string[] { "\r\n" }, StringSplitOptions.None));
			}
		}

		#endregion

		public TextFileLineParser(string content)
		{
			_content = content;
		}

		public TextFileLine[] GetMatchingLines(string text)
		{
			int fileLineCount = FileLines.Length;

			// Null is returned for null content, empty search text, or text that is not found.
			if (fileLineCount == 0 || string.IsNullOrEmpty(text))
			{
				return null;
			}

			int textHitStart = _content.IndexOf(text, StringComparison.Ordinal);

			if (textHitStart < 0)
			{
				return null;
			}

			int textHitEnd = textHitStart + text.Length;
			int currentIndex = 0;
			var currentLineNumber = 0;
			var matchIndex = 0;
			var matchLine = new List<TextFileLine>();
			string[] lines = FileLines;

			while (matchIndex < lines.Length)
			{
				var currentLine = lines[matchIndex];

				if (currentIndex > textHitEnd)
				{
					break;
				}

				// Offsets follow the real positions in _content, counting the two-character line breaks.
				currentIndex += currentLine.Length;
				currentLineNumber++;

				// If this line has the beginning of our xml, add it the list
				if (currentIndex >= textHitStart)
				{
					matchLine.Add(new TextFileLine(currentLine, currentLineNumber));
				}

				currentIndex += "\r\n".Length;
				matchIndex++;
			}

			return matchLine.ToArray();
		}
	}
}
