using System.Text.RegularExpressions;

namespace GalveLor
{
    public static class SnippetUtil
    {
        /// <summary>
        /// Masks up to the next double quote, lazily, so only the value of each attribute is
        /// replaced.
        /// </summary>
        private static Regex _connStringRegex = new Regex("connectionString(\\s?)+=(\\s?)+(\"?).+?\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public static Regex _passwordRegex = new Regex("(password|pwd)(\\s?)+=(\\s?)+(\"?).+?(\"|;|(?=\\r|\\n)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Used to prevent leakage of the Connection String and password to the TeamServer
        /// </summary>
        public static string RemoveSensitiveData(string snippet) {
            snippet = _connStringRegex.Replace(snippet, "connectionString=\"******\"");
            // Both "password" and "pwd" are rewritten as "password=", and the ending quote or
            // semicolon is consumed; without one the match runs to the line end.
            snippet = _passwordRegex.Replace(snippet, "password=\"******\"");
            return snippet;
        }
    }
}
