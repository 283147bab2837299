/*
 * Pairs one line's text with its line number; the line parsers return arrays of these for the
 * lines a matched fragment spans.
 */
namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Utils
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
