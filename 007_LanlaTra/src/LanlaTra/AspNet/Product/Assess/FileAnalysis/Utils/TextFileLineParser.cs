namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Utils
{
    using System.Collections.Generic;

    public class TextFileLineParser : ITextFileLineParser
    {
        private static readonly string[] EmptyArray = new string[0];
        private readonly string       _content;
        private          string[]     _lines;


        public TextFileLineParser(string content)
        {
            _content = content;
        }

        public string[] FileLines
        {
            // Lines are split once on CRLF only and cached; LF-only content stays as one line
            // here.
            get { return _lines ?? ( _lines = _content?.Split(new[] { "\r\n" }, System.StringSplitOptions.None) ?? EmptyArray ); }
        }

        public TextFileLine[] GetMatchingLines(string text)
        {
            var fileLineCount = FileLines.Length;

            // Null means no match, and callers must handle it separately from an empty array.
            if (string.IsNullOrEmpty(text) || _content == null || fileLineCount == 0)
            {
                return null;
            }

            var index = _content.IndexOf(text, System.StringComparison.Ordinal);

            if (index < 0)
            {
                return null;
            }

            var contentLength       = 0;
            var lineNumber          = 0;
            var lineEndIndex        = index + text.Length;
            var matchingLines = new List<TextFileLine>();

            foreach (var fileLine in FileLines)
            {
                // The running length counts each line and its removed CRLF pair, so the
                // offsets follow the true positions in _content.
                contentLength += fileLine.Length;
                lineNumber++;

                if (contentLength >= index)
                {
                    matchingLines.Add(new TextFileLine(fileLine, lineNumber));
                }

                contentLength += 2;

                // Stop once the next line starts at or past the end of the matched text, because
                // no later line can overlap it.
                if (contentLength >= lineEndIndex)
                {
                    break;
                }
            }

            return matchingLines.ToArray();
        }
    }
}
