using LanlaTra.Utilities.AhoCorasick;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    /// <summary>
    /// Cheap static pre-filter for command injection. Evaluate returns WORTH_WATCHING only when the
    /// input passes the length, trait and control-character gates and also holds a standalone
    /// command word or a directory name after a slash or backslash.
    /// </summary>
    public class CmdiWorthWatchingChecker
    {
        /// <summary>
        /// Wordlist marking a probable dangerous command.
        /// </summary>
        private static readonly string[] DangerousCommands = new string[]
        {
            "bash",
            "cat",
            "chmod",
            "cp",
            "curl",
            "del",
            "dir",
            "echo",
            "fetch",
            "grep",
            "kill",
            "ls",
            "mkdir",
            "nc",
            "nestat",
            "ping",
            "ps",
            "pwd",
            "rm",
            "sh",
            "shutdown",
            "sleep",
            "system",
            "timeout",
            "touch",
            "uname",
            "wget",
            "whoami",
            "certutil",
            "cmd",
            "cmd.exe",
            "copy",
            "cscript",
            "deltree",
            "hostname",
            "ifconfig",
            "ipconfig",
            "mapisend",
            "move",
            "net",
            "netsh",
            "netstat",
            "ntdsutil",
            "powershell",
            "powershell.exe",
            "PowerShell_ISE",
            "psexec",
            "pskill",
            "qprocess",
            "query",
            "reg",
            "regedit",
            "regini",
            "rename",
            "sc",
            "shellrunas",
            "sysinfo",
            "systeminfo",
            "taskkill",
            "whoami",
            "winrm",
            "wmic",
            "wpeutil",
            "wscript",
        };

        /// <summary>
        /// Wordlist marking a probable dangerous path.
        /// </summary>
        private static readonly string[] DangerousPaths = new string[]
        {
            "tmp",
            "opt",
            "etc",
            "home",
            "mnt",
            "proc",
            "lib",
            "bin",
            "sbin",
            "sys",
            "usr",
            "var",
            "root",
            "run",
            "windows",
            "program"
        };

        /// <summary>
        /// AhoCorasickStringSearcher about dangerous wordlists.
        /// </summary>
        private static readonly AhoCorasickStringSearcher _commandsDict;
        private static readonly AhoCorasickStringSearcher _pathsDict;

        /// <summary>
        /// Both searchers are built once per type and shared by every call. Matching is ordinal and
        /// case-insensitive, so "BASH" and "Etc" match too.
        /// </summary>
        static CmdiWorthWatchingChecker()
        {
            _pathsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousPaths);
            _commandsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousCommands);
        }

        /// <summary>
        /// Checks if provided value is probable dangerous and worth watching.
        /// There are 4 steps performed in sequence:
        ///     * Check input length - if it is less then 3 don't follow,
        ///     * Check if contains any of the exploitation characters - if not don't follow,
        ///     * Check if contains any of dangerous commands - if so return WORTH_WATCHING
        ///     * Check if contains any of dangerous paths - if so return WORTH_WATCHING
        /// <paramref name="traits">If AlphanumericOnly trait, don't follow as this input is too safe.</paramref>
        /// </summary>
        /// <param name="value">string to check/</param>
        /// <param name="traits">input traits</param>
        /// <returns>evaluation result</returns>
        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            if (string.IsNullOrEmpty(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            const int minInputLength = 3;
            // Two-character input is always DONT_CARE, even a bare "ls". The shortest input that
            // can pass is three characters, such as ";ls".
            if (value.Length < minInputLength)
            {
                return EvaluationResult.DONT_CARE;
            }

            // Inputs carrying the AlphanumericOnly trait are dropped before the character scan.
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return EvaluationResult.DONT_CARE;
            }

            // Without a control character or whitespace nothing is flagged. "/etc/passwd" is
            // DONT_CARE here, while "cat /etc/passwd" goes on because of the space.
            if (!ContainsRequiredExploitCharacters(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            // Commands are checked first. Because of the short-circuit, the path search runs only
            // when no standalone command was found.
            if (ContainsDangerousCommands(value) || ContainsDangerousPaths(value))
            {
                return EvaluationResult.WORTH_WATCHING;
            }

            return EvaluationResult.DONT_CARE;
        }

        /// <summary>
        /// Checks if provided value contains any of dangerous commands marks it as probably dangerous -
        /// even if not used directly.
        /// </summary>
        private static bool ContainsDangerousCommands(string value)
        {
            // basic check
            foreach (var match in _commandsDict.Search(value))
            {
                // check character on the left
                int left = match.Index - 1;
                // A match counts only when no letter or digit touches it on either side. "cat"
                // inside "concat" is skipped, while "ls" in "x;ls -a" counts. Punctuation is a
                // boundary, so "cmd" before ".exe" also counts.
                if (left >= 0 && char.IsLetterOrDigit(value[left]))
                {
                    // part of a longer word, check next match
                    continue;
                }

                // check character on the right
                int right = match.Index + match.Word.Length;
                if (right < value.Length && char.IsLetterOrDigit(value[right]))
                {
                    // part of a longer word, check next match
                    continue;
                }

                // One standalone match is enough. Later matches are not examined.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if provided value contains any of dangerous paths marks it as probably dangerous -
        /// even if not used directly.
        /// </summary>
        private static bool ContainsDangerousPaths(string value)
        {
            // basic check
            foreach (var match in _pathsDict.Search(value))
            {
                // check path prefix
                int last = match.Index - 1;
                if (last >= 0)
                {
                    char c = value[last];

                    // Only a separator directly before the name counts, and nothing is checked
                    // after it. "/binaries" matches "bin", but "tmp" without a leading separator
                    // does not.
                    if (c == '/' || c == '\\')
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Check the presence of characters required for misusage.
        /// </summary>
        private static bool ContainsRequiredExploitCharacters(string value)
        {
            // &|;`<>$ and whitespace
            // return true at very begin to spare some time
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                switch (c)
                {
                    case '$':
                    case '&':
                    case ';':
                    case '<':
                    case '>':
                    case '`':
                    case '|':
                        // Stops at the first hit, since one such character is enough to continue.
                        return true;
                }

                // \n\r\t
                if (char.IsWhiteSpace(c))
                {
                    return true;
                }
            }

            return false;
        }

    }
}
