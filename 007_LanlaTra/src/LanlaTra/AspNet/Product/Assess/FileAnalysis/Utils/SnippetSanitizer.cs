/*
 * Masks credentials in configuration snippets. Connection string values are replaced first, so any
 * password inside a connection string is already hidden before the password pattern runs.
 */
using System.Text.RegularExpressions;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Utils
{
    public class SnippetSanitizer : ISnippetSanitizer
    {
        /// <summary>
        /// The value ends lazily at the first quote, semicolon, line break or end of input. That
        /// terminator is consumed by the replacement.
        /// </summary>
        public static readonly Regex PasswordRegex =
            new Regex(@"(password|pwd)(\s?)+=(\s?)+(""?).+?(""|;|(?=\r|\n)|$)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex ConnStringRegex =
            new Regex(@"connectionString(\s?)+=(\s?)+(""?).+?""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string RemoveSensitiveData(string snippet)
        {
            if (string.IsNullOrEmpty(snippet))
            {
                return snippet;
            }

            snippet = ConnStringRegex.Replace(snippet, "connectionString=\"******\"");
            snippet = PasswordRegex.Replace(snippet, "password=\"******\"");

            return snippet;
        }
    }
}
