/*
 * Detects chained Unix commands in a value by regex. One pattern looks for &, | or ; followed by
 * optional spaces and one of several command shapes; a second looks for && followed by optional
 * spaces and one of a fixed set of command names. ImpactOf returns 3 if either pattern matches and
 * 0 otherwise.
 */
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;
using System.Text.RegularExpressions;

namespace LanlaTra.Sensors.Rasp.Rules.Cmdinjection
{
    public class UnixChainedCommandSearcher : CustomSearcher
    {
        private static string ID = "CMDI-CCS-1";
        private static string ANYTHING = ".*";
        private static string SPACES = "\\s+";
        /// <summary>
        /// A single character class, so each use matches exactly one character after the spaces:
        /// "ping -c" satisfies PING through the "-".
        /// </summary>
        private static string SWITCHES = "[a-zA-Z\\-0-9\\.\\s]";
        private static string UNAME = "uname" + SPACES + SWITCHES;
        /// <summary>
        /// Requires &gt; or &gt;&gt; then optional spaces, one or more slashes, one of four
        /// top-level directories and another slash, as in "&gt; /tmp/" or "&gt;&gt;//etc/".
        /// </summary>
        private static string WRITE_TO_FILE = "(>|>>)(\\s*)/+(usr|tmp|opt|etc)/+";
        private static string ECHO_TO_FILE = "echo" + SPACES + ANYTHING + WRITE_TO_FILE;
        private static string CAT_FILE_TO = "cat" + SPACES + ANYTHING + WRITE_TO_FILE;
        private static string PING = "ping" + SPACES + SWITCHES;
        private static string NETSTAT = "netstat" + SPACES + SWITCHES;
        private static string ANY_USR_BIN_CMD = "(/+usr)?/+s?bin/+[a-z]+";
        private static string NETCAT = "nc\\s+(-e)?(\\s*[\\w\\/]+)+";
        private static string WHOAMI = "whoami";
        private static string WGET = "wget" + SPACES + ANYTHING + "--post-file";

        private static string[] COMMANDS = new string[] { ECHO_TO_FILE, CAT_FILE_TO, PING, NETSTAT, NETCAT, ANY_USR_BIN_CMD, UNAME, WHOAMI, WGET };
        /// <summary>
        /// Static fields reassigned by every constructor call, so all instances share whichever
        /// regexes were built last.
        /// </summary>
        private static Regex pattern;
        private static Regex doublePattern;

        public UnixChainedCommandSearcher() :
            base(ID)
        {
            pattern = CustomSearcher.Builder()
                .AnyOfTheseStringLiterals("&", "|", ";")
                .ZeroOrMoreSpaces()
                .MatchesOneOfThesePatterns(COMMANDS)
                .Build();

            doublePattern = CustomSearcher.Builder()
                .Literally("&&")
                .ZeroOrMoreSpaces()
                .AnyOfTheseStringLiterals("wget", "uname", "dir", "netstat", "nc", "echo", "ping", "whoami")
                .Build();
        }

        public override int ImpactOf(string value)
        {
            if (pattern.IsMatch(value))
            {
                return 3;
            }
            else if (doublePattern.IsMatch(value))
            {
                return 3;
            }

            return 0;
        }
    }
}
