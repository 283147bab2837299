using System.Text;
using System.Text.RegularExpressions;

namespace GalveLor
{
    public static class SnippetUtil
    {
        /// <summary>
        /// Public so other code can mask passwords too; the match ends at the first quote,
        /// semicolon or line end after at least one value character.
        /// </summary>
        public static Regex PasswordRegex = new Regex(@"(password|pwd)(\s?)+=(\s?)+(""?).+?(""|;|(?=\r|\n)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex connectionStringRegex = new Regex(@"connectionString(\s?)+=(\s?)+(""?).+?""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly char[] snippetDelimeterChars = { '\n' };

        /// <summary>
        /// This message hides passwords and connection string passwords from the snippet going to uploaded to TeamServer
        /// </summary>
        public static string RemoveSensitiveData(string snippet)
        {
            if (!string.IsNullOrEmpty(snippet))
            {
                // Connection strings are masked first as a whole, so a password inside one is
                // already hidden before the password pattern runs.
                snippet = connectionStringRegex.Replace(snippet, "connectionString=\"******\"");
                // Every match, including one for "pwd", is rewritten as password="******", so the
                // original key name and its quoting are not kept.
                snippet = PasswordRegex.Replace(snippet, "password=\"******\"");
            }

            return snippet;
        }

        /// <summary>
        /// This methods uses line endings \n to create new lines for the snippet
        /// </summary>
        public static string FixLineEndingsForSnippet(string xmlContent)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(xmlContent))
            {
                return xmlContent;
            }

            string[] lines = xmlContent.Split(snippetDelimeterChars);

            StringBuilder snippet = null;
            string previousLine = null;
            int totalCount = 0;
            int lineCounter = 1;
            bool tooLong = false; // we have a line that is too long before we find the relevant text

            foreach (string line in lines)
            {
                // The +1 counts the removed '\n'; the sum can pass the content length only on the
                // last line, because that line has no trailing newline.
                totalCount += line.Length + 1;

                if (tooLong)
                {
                    if (snippet == null)
                    {
                        snippet = new StringBuilder();
                    }

                    snippet.AppendLine(lineCounter + ": " + line.Replace("\r", string.Empty));
                    break;
                }
                else if (totalCount < 0)
                {
                    previousLine = line.Replace("\r", string.Empty);
                }
                else
                {
                    if (snippet == null)
                    {
                        int totalLen = xmlContent.Length;

                        snippet = new StringBuilder(totalLen);

                        if (previousLine != null)
                        {
                            snippet.AppendLine((lineCounter - 1) + ": " + previousLine);
                        }
                    }

                    snippet.AppendLine(lineCounter + ": " + line.Replace("\r", string.Empty));
                }

                // Once set, the next line is appended and the loop stops.
                if (totalCount > xmlContent.Length)
                {
                    tooLong = true;
                }

                lineCounter++;
            }

            if (snippet == null || snippet.Length == 0)
            {
                return xmlContent;
            }

            return snippet.ToString();
        }

        public static string CreateSnippet(string customHeadersXml)
        {
            // Line numbers are added before masking, so the masked text keeps its "n: " prefixes.
            var finalSnippet = RemoveSensitiveData(FixLineEndingsForSnippet(customHeadersXml));
            return finalSnippet;
        }
    }
}
