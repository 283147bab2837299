using LanlaTra.Utilities.AhoCorasick;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    /// <summary>
    /// Cheap pre-filter: a value is WORTH_WATCHING only if it is at least three characters, not
    /// alphanumeric-only, holds a shell control character or whitespace, and names a dangerous
    /// command or a rooted dangerous path.
    /// </summary>
    public class CmdiWorthWatchingChecker
    {
        private static readonly string[] DangerousCommands = new[]
        {
            "bash", "cat", "chmod", "cp", "curl",
            "del", "dir", "echo", "fetch",
            "grep", "kill", "ls", "mkdir", "nc", "nestat",
            "ping", "ps", "pwd", "rm",
            "sh", "shutdown", "sleep", "system",
            "timeout", "touch", "uname",
            "wget", "whoami",
            "certutil", "cmd", "cmd.exe", "copy", "cscript",
            "deltree",
            "hostname",
            "ifconfig", "ipconfig",
            "mapisend", "move",
            "net", "netsh", "netstat", "ntdsutil",
            "powershell", "powershell.exe", "PowerShell_ISE", "psexec", "pskill", "qprocess",
            "query",
            "reg", "regedit", "regini", "rename",
            "sc", "shellrunas", "sysinfo", "systeminfo",
            "taskkill",
            "whoami", "winrm", "wmic", "wpeutil", "wscript",
        };

        private static readonly string[] DangerousPaths = new[]
        {
            // Unix paths
            "tmp", "opt", "etc", "home", "mnt", "proc", "lib", "bin", "sbin", "sys", "usr", "var", "root", "run",
            // Windows paths
            "windows", "program"
        };

        /// <summary>
        /// Matching ignores case, so "PowerShell_ISE" also matches "powershell_ise"; the duplicate
        /// "whoami" entry only repeats the same word.
        /// </summary>
        private static readonly AhoCorasickStringSearcher _commandsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousCommands);
        private static readonly AhoCorasickStringSearcher _pathsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousPaths);

        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            if (string.IsNullOrEmpty(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            // NOTE: values traits 'Short' and 'Long' are ignored for this heuristic. 'Length' traits are ignored because
            // 'Short' conflicts with this minimum size, and 'Long' doesn't really provide anything.
            const int minimumInputSize = 3;

            if (value.Length < minimumInputSize)
            {
                return EvaluationResult.DONT_CARE;
            }

            // NOTE: input made only of letters and digits can't chain or redirect commands.
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return EvaluationResult.DONT_CARE;
            }

            // NOTE: idea: if input has no exploit characters then don't bother checking.
            if (!ContainsRequiredExploitCharacters(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            // Both searches run only after the character pre-check, so plain text without control
            // characters or whitespace never pays for them.
            if (!ContainsDangerousCommands(value) && !ContainsDangerousPaths(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            return EvaluationResult.WORTH_WATCHING;
        }

        private static bool ContainsDangerousCommands(string value)
        {
            foreach (var wordMatch in _commandsDict.Search(value))
            {
                // A match counts only as a whole word: "ls" inside "calls" is rejected because 'a'
                // precedes it; at index 0 there is no preceding character to test.
                var startIndex = wordMatch.Index - 1;
                // One past the match; "cat" at index 2 in "a;cat" gives 5, equal to Length, so
                // nothing follows and the match stands.
                var endIndex = wordMatch.Index + wordMatch.Word.Length;

                // NOTE: This ensures there is no alphanumeric before one of the dangerous commands (win32.dll)
                if (startIndex >= 0 && char.IsLetterOrDigit(value[startIndex]))
                {
                    continue;
                }

                // NOTE: This ensures there is no alphanumeric after one of the dangerous commands (windows.etc)
                if (endIndex < value.Length && char.IsLetterOrDigit(value[endIndex]))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static bool ContainsDangerousPaths(string value)
        {
            foreach (var wordMatch in _pathsDict.Search(value))
            {
                var startIndex = wordMatch.Index - 1;
                // Negatives are skipped, so a separator at index 0 qualifies: "/etc", "x/etc" and
                // "a /etc" all match.
                if (startIndex < 0)
                {
                    continue;
                }

                var previousChar = value[startIndex];
                // Only the character before the word is checked, so "/etcetera" still counts as a
                // path hit.
                if (previousChar == '/' || previousChar == '\\')
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsRequiredExploitCharacters(string value)
        {
            for (var i = 0; i < value.Length; i++)
            {
                var next = value[i];
                switch (next)
                {
                    case '$':
                    case '&':
                    case ';':
                    case '<':
                    case '>':
                    case '`':
                    case '|':
                        return true;
                }

                // Whitespace alone is enough, so "cat file" passes this check even with no shell
                // operators.
                if (char.IsWhiteSpace(next))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
