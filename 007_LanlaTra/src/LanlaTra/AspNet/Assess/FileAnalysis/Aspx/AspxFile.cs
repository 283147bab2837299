using System.Text.RegularExpressions;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Aspx
{
    public class AspxFile : IAspxFile
    {
        private static readonly Regex PageDirectiveRegex = new Regex(@"<%@\s*Page\b.*?%>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        public AspxFile(string filePath, string relativePath, string fileContents)
        {
            FilePath = filePath;
            RelativePath = relativePath;
            FileContents = fileContents ?? string.Empty;
            PageDirective = PageDirectiveRegex.Match(FileContents).Value;
        }

        public string FilePath { get; }
        public string RelativePath { get; }
        public string FileContents { get; }
        public string PageDirective { get; }
    }
}
