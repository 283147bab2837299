/*
 * Screens an input value for command-injection interest in cheap steps. Values shorter than three
 * characters, values flagged as alphanumeric-only and values without any shell metacharacter or
 * whitespace are ignored. The rest are marked worth watching only if they contain a listed command
 * as a whole word, or a listed directory name directly after a slash or backslash. Both word lists
 * are compiled once into static case-insensitive Aho-Corasick searchers that all calls share.
 */
using LanlaTra.Utilities.AhoCorasick;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CmdiWorthWatchingChecker
    {
        private static readonly string[] DangerousCommands = new[]
        {
            "bash", "cat", "chmod", "cp", "curl", "del", "dir", "echo", "fetch", "grep", "kill", "ls", "mkdir", "nc",
            "nestat", "ping", "ps", "pwd", "rm", "sh", "shutdown", "sleep", "system", "timeout", "touch", "uname",
            "wget", "whoami", "certutil", "cmd", "cmd.exe", "copy", "cscript", "deltree", "hostname", "ifconfig",
            "ipconfig", "mapisend", "move", "net", "netsh", "netstat", "ntdsutil", "powershell", "powershell.exe",
            "PowerShell_ISE", "psexec", "pskill", "qprocess", "query", "reg", "regedit", "regini", "rename", "sc",
            "shellrunas", "sysinfo", "systeminfo", "taskkill", "whoami", "winrm", "wmic", "wpeutil", "wscript"
        };

        private static readonly string[] DangerousPaths = new[]
        {
            "tmp", "opt", "etc", "home", "mnt", "proc", "lib", "bin", "sbin", "sys", "usr", "var", "root", "run",
            "windows", "program"
        };

        private static readonly AhoCorasickStringSearcher _commandsDict =
            new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousCommands);

        private static readonly AhoCorasickStringSearcher _pathsDict =
            new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousPaths);

        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            if (string.IsNullOrEmpty(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            // Every listed word has at least two characters and at least one metacharacter or
            // whitespace is also required, so values shorter than three characters cannot qualify.
            if (value.Length < 3)
            {
                return EvaluationResult.DONT_CARE;
            }

            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return EvaluationResult.DONT_CARE;
            }

            // This linear scan runs before either dictionary search, so most ordinary text is
            // rejected without them.
            if (!ContainsRequiredExploitCharacters(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            if (ContainsDangerousCommands(value) || ContainsDangerousPaths(value))
            {
                return EvaluationResult.WORTH_WATCHING;
            }

            return EvaluationResult.DONT_CARE;
        }

        private static bool ContainsDangerousCommands(string value)
        {
            var wordMatches = _commandsDict.Search(value);
            foreach (var wordMatch in wordMatches)
            {
                // Take the charcter before our match and after our match
                var beforeIndex = wordMatch.Index - 1;
                var afterIndex = wordMatch.Index + wordMatch.Word.Length;

                // Check if both of those are not letters or digits
                var beforeIsBoundary = beforeIndex < 0 || !char.IsLetterOrDigit(value[beforeIndex]);
                var afterIsBoundary = afterIndex >= value.Length || !char.IsLetterOrDigit(value[afterIndex]);
                // In a;cat x the match cat has ; before it and a space after it, so it counts; in
                // concatenate it has letters on both sides and is skipped.
                if (beforeIsBoundary && afterIsBoundary)
                    return true;
            }

            return false;
        }

        private static bool ContainsDangerousPaths(string value)
        {
            var wordMatches = _pathsDict.Search(value);
            foreach (var wordMatch in wordMatches)
            {
                // Take the charcter before our match
                var beforeIndex = wordMatch.Index - 1;

                // Check if the character before the word is a directory separator
                if(beforeIndex >= 0)
                {
                    var beforeChar = value[beforeIndex];
                    // Only the preceding character is tested, so /etc and C:\Windows both match
                    // (ignoring case), and so does /tmpfile.
                    if(beforeChar == '/' || beforeChar == '\\')
                        return true;
                }
            }

            return false;
        }

        private static bool ContainsRequiredExploitCharacters(string value)
        {
            // Returns true at the first $ & ; < > ` | or whitespace character; a value such as
            // a(b) has none of them and is ignored.
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                switch (c)
                {
                    case '$':
                    case '&':
                    case ';':
                    case '<':
                    case '>':
                    case '`':
                    case '|':
                        return true;

                    default:
                        if (char.IsWhiteSpace(c))
                            return true;
                        break;
                }
            }

            return false;
        }
    }
}
