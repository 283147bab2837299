using System.Linq;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Builders
{
    /// <summary>
    /// The lines of a file on which an element stands, as written there, with secrets masked; the
    /// element's own XML where its lines cannot be found.
    /// </summary>
    public class ConfigSnippetBuilder
    {
        private readonly ISnippetSanitizer _sanitizer = new SnippetSanitizer();

        public string Build(string nodeXml, ITextFileLineParser lineParser)
        {
            var lines = lineParser?.GetMatchingLines(nodeXml);
            var snippet = lines == null || lines.Length == 0
                ? nodeXml
                : string.Join("\n", lines.Select(line => line.LineText));
            return _sanitizer.RemoveSensitiveData(snippet);
        }
    }
}
