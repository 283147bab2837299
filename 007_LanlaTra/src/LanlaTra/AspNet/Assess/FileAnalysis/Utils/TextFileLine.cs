/*
 * Immutable pair of a line's text and its line number.
 */
namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
	public class TextFileLine
	{
		public string LineText { get; }
		public int LineNumber { get; }

		public TextFileLine(string lineText, int lineNumber)
		{
			LineText = lineText;
			LineNumber = lineNumber;
		}
	}
}
