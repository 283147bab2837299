/*
 * Scores a value 3 when it looks like a Unix command chained after &, | or ;, or a listed command
 * name after "&&", and 0 otherwise. The regexes are built through the CustomSearcher builder from
 * the string fragments declared below.
 */
using System;
using System.Text.RegularExpressions;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Rasp.Rules.CmdInjection
{
    public class UnixChainedCommandSearcher : CustomSearcher
    {
        private static String ID = "CMDI-CCS-1";
        private static String ANYTHING = ".*";
        private static String SPACES = "\\s+";

        /// <summary>
        /// Matches redirection with &gt; or &gt;&gt; into an absolute path under /usr, /tmp, /opt
        /// or /etc, and allows repeated slashes.
        /// </summary>
        private static String WRITE_TO_FILE = "(>|>>)(\\s*)/+(usr|tmp|opt|etc)/+";
	    /// <summary>
	    /// This is a single-character class. Patterns that append it after spaces therefore need
	    /// only one such character, so "; ping 1" matches PING.
	    /// </summary>
	    private static String SWITCHES = "[a-zA-Z\\-0-9\\.\\s]";

        private static String UNAME = "uname" + SPACES + SWITCHES;
	    private static String ECHO_TO_FILE = "echo" + SPACES + ANYTHING + WRITE_TO_FILE;
	    private static String CAT_FILE_TO = "cat" + SPACES + ANYTHING + WRITE_TO_FILE;
	    private static String PING = "ping" + SPACES + SWITCHES;
	    private static String NETSTAT = "netstat" + SPACES + SWITCHES;
	    private static String ANY_USR_BIN_CMD = "(/+usr)?/+s?bin/+[a-z]+";
	    private static String NETCAT = "nc\\s+(-e)?(\\s*[\\w\\/]+)+";
	    private static String WHOAMI = "whoami";
	    private static String WGET = "wget" + SPACES + ANYTHING + "--post-file";

	    private static String[] COMMANDS = {
			ECHO_TO_FILE,
			CAT_FILE_TO,
			PING,
			NETSTAT,
			NETCAT,
			ANY_USR_BIN_CMD,
			UNAME,
			WHOAMI,
			WGET
		};
		
		static Regex pattern;
		static Regex doublePattern;

		/// <summary>
		/// The static regexes are rebuilt each time an instance is constructed.
		/// </summary>
		public UnixChainedCommandSearcher() : base(ID)
		{
				pattern = CustomSearcher.Builder()
						.AnyOfTheseStringLiterals("&", "|", ";")
						.ZeroOrMoreSpaces()
						.MatchesOneOfThesePatterns(COMMANDS)
						.Build();
				
				doublePattern = CustomSearcher.Builder()
					.Literally("&&")
					.ZeroOrMoreSpaces()
					.AnyOfTheseStringLiterals("wget",
						"uname",
						"dir",
						"netstat",
						"nc",
						"echo",
						"ping",
						"whoami")
					.Build();
		}

		public override int ImpactOf(string value)
		{
			if (pattern.IsMatch(value))
			{
				return 3;
			}

			if (doublePattern.IsMatch(value))
			{
				return 3;
			}

			return 0;
		}
	}
}
