/*
 * Finds the lines of a text that hold a given piece of text and returns each one with its 1-based
 * line number. The content is split only on CRLF, once, on the first use of FileLines.
 * GetMatchingLines then sums line lengths to map the character offsets of the first ordinal match
 * back to lines.
 */
using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Utils
{
	public class TextFileLine
	{
		public string LineText { get { return lineText; } }

		public int LineNumber { get { return lineNumber; } }

		private readonly string lineText;
		private readonly int lineNumber;

		public TextFileLine(string lineText, int lineNumber)
		{
			this.lineText = lineText;
			this.lineNumber = lineNumber;
		}
	}

	public class TextFileLineParser : ITextFileLineParser
	{
		private readonly string content;

		private string[] fileLines;
		private static readonly string[] emptyLines = new string[0];

		public string[] FileLines
		{
			get
			{
				// Cached after the first call; null content gives a shared empty array, so
				// GetMatchingLines returns null before it ever reads content.
				return fileLines ??
						  (fileLines = content == null
						  ? emptyLines
						  : content.Split(new string[] { "\r\n" }, System.StringSplitOptions.None));
			}
		}

		public TextFileLineParser(string content)
		{
			this.content = content;
		}

		public TextFileLine[] GetMatchingLines(string text)
		{
			if (FileLines.Length == 0)
				return null;

			if (string.IsNullOrEmpty(text))
				return null;

			// Only the first occurrence counts; for content "ab\r\ncd" and text "cd" the match
			// starts at 4 and ends at 6.
			var startIndex = content.IndexOf(text, System.StringComparison.Ordinal);

			var endIndex = startIndex + text.Length;

			if (startIndex < 0)
				return null;

			var sum = 0;
			var lineNumber = 0;

			var textLines = new List<TextFileLine>();

			foreach (var lineText in FileLines)
			{
				// Line lengths are summed with the two CRLF characters, so offsets follow the
				// true positions in content.
				sum = sum + lineText.Length;
				lineNumber = lineNumber + 1;

				if (sum >= startIndex)
				{
					textLines.Add(new TextFileLine(lineText, lineNumber));
				}

				sum = sum + 2;

				// Stop once the next line starts at or past the end of the matched text.
				if (sum >= endIndex)
					break;
			}

			return textLines.ToArray();
		}
	}
}
