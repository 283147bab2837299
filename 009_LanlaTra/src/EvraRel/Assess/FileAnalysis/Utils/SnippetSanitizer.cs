using System;
using System.Text.RegularExpressions;

namespace EvraRel.Assess.FileAnalysis.Utils
{
    public class SnippetSanitizer : ISnippetSanitizer
    {
        /// <summary>
        /// Matches password or pwd, optional spaces, '=', an optional quote, and then the shortest
        /// text up to a quote, ';' or the line end.
        /// </summary>
        public static readonly Regex PasswordRegex = new Regex(@"(password|pwd)(\s?)+=(\s?)+(""?).+?(""|;|(?=\r|\n)|$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex connectionStringRegex = new Regex(@"connectionString(\s?)+=(\s?)+(""?).+?""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string RemoveSensitiveData(string snippet)
        {
            if (string.IsNullOrEmpty(snippet))
            {
                return snippet;
            }

            // Connection strings are masked first, so that a password inside one is already hidden
            // before the password pass runs.
            snippet = connectionStringRegex.Replace(snippet, @"connectionString=""******""");
            snippet = PasswordRegex.Replace(snippet, @"password=""******""");

            return snippet;
        }
    }
}
