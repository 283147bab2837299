/*
 * Scores a string for a chained Unix command: a separator (&, | or ;) followed by one of a fixed
 * set of command shapes, or "&&" followed by one of a short list of command names. ImpactOf
 * returns 3 on either match and 0 otherwise.
 */
using System.Text.RegularExpressions;
using System.Threading;

using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class UnixChainedCommandSearcher : CustomSearcher
    {
        private const string AnythingPattern = @".*";
        private const string SpacesPattern = @"\s+";
        /// <summary>
        /// A redirect with &gt; or &gt;&gt; into /usr, /tmp, /opt or /etc, allowing repeated
        /// slashes such as "&gt;//tmp/".
        /// </summary>
        private const string WriteToFilePattern = @"(>|>>)(\s*)/+(usr|tmp|opt|etc)/+";
        private const string SwitchesPattern = @"[a-zA-Z\-0-9\.\s]";
        private const string UnameCommandPattern = @"uname\s+[a-zA-Z\-0-9\.\s]";
        private const string EchoToFileCommandPattern = @"echo\s+" + AnythingPattern + WriteToFilePattern;
        private const string CatToFileCommandPattern = @"cat\s+" + AnythingPattern + WriteToFilePattern;
        private const string PingCommandPattern = @"ping\s+[a-zA-Z\-0-9\.\s]";
        private const string NetstatCommandPattern = @"netstat\s+[a-zA-Z\-0-9\.\s]";
        /// <summary>
        /// Matches bin or sbin paths with or without a leading /usr, e.g. "/bin/sh" or
        /// "//usr//sbin/x"; the name must be lowercase letters.
        /// </summary>
        private const string AnyUsrBinCommandPattern = @"(/+usr)?/+s?bin/+[a-z]+";
        private const string NetcatCommandPattern = @"nc\s+(-e)?(\s*[\w\/]+)+";
        private const string WhoamiCommandPattern = @"whoami";
        private const string WgetCommandPattern = @"wget\s+" + AnythingPattern + @"--post-file";

        private static readonly string[] CommandPatterns =
            {
                EchoToFileCommandPattern,
                CatToFileCommandPattern,
                PingCommandPattern,
                NetstatCommandPattern,
                NetcatCommandPattern,
                AnyUsrBinCommandPattern,
                UnameCommandPattern,
                WhoamiCommandPattern,
                WgetCommandPattern,
            };

        private readonly Regex _pattern;

        private readonly Regex _doublePattern;

        public UnixChainedCommandSearcher(RegexFactory regexFactory)
            : base("CMDI-CCS-1")
        {
            // A single separator character is enough before the command, so "x; whoami" matches.
            _pattern = regexFactory.Create(@"(&|\||;)\s*(" + string.Join("|", CommandPatterns) + ")", false, true);
            // Covers names the first pattern lacks, such as dir: in "a && dir" the second '&' is
            // followed by " dir", which no pattern in the first list accepts.
            _doublePattern = regexFactory.Create(@"&&\s*(wget|uname|dir|netstat|nc|echo|ping|whoami)", false, true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // A null result is treated the same as a failed match.
            var match = DoesPatternMatch(_pattern, value, 0, "UnixChainedCommandSearcher-1");
            if (match != null && match.Success)
            {
                return 3;
            }

            // Cancellation is only checked between the two regexes; a cancelled search returns 0
            // even if the second pattern would have matched.
            if (cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            match = DoesPatternMatch(_doublePattern, value, 0, "UnixChainedCommandSearcher-2");
            if (match != null && match.Success)
            {
                return 3;
            }

            return 0;
        }
    }
}
