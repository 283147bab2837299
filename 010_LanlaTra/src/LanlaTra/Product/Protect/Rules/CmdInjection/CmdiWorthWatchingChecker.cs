using System;
using DalteNo.Utilities.AhoCorasick;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    /// <summary>
    /// Tools, for cmds injection usage, that could be useful for attackers.
    /// </summary>
    public class CmdiWorthWatchingChecker
    {
        private static readonly string[] DangerousCommands = new[]
        {
            // sh and bourne is for mux linux command
            "bash", "cat", "chmod", "cp", "curl", "del", "dir", "echo", "fetch", "grep", "kill", "ls", "mkdir", "nc", "nestat", "ping", "ps", "pwd", "rm", "sh", "shutdown", "sleep",
            "system", "timeout", "touch", "uname", "wget", "whoami",

            // win commands added, for extra security. more commands here: https://ss64.com/nt/
            "certutil", "cmd", "cmd.exe", "copy", "cscript", "deltree", "hostname", "ifconfig", "ipconfig", "mapisend", "move", "net", "netsh", "netstat", "ntdsutil", "powershell", "powershell.exe", "PowerShell_ISE", "psexec",
            "pskill", "qprocess", "query", "reg", "regedit", "regini", "rename", "sc", "shellrunas", "sysinfo", "systeminfo", "taskkill", "whoami", "winrm", "wmic", "wpeutil", "wscript"
        };

        // will help to decrease it by not having to manage a list
        // furthermore it's not using something like regex where we would need it to be strict for each OS
        // (or have it self way too strict) furthermore, we would need specific os rules or all would be way too strict
        private static readonly string[] DangerousPaths = new[]
        {
            // sh and bourne is for mux linux command
            "tmp", "opt", "etc", "home", "mnt", "proc", "lib", "bin", "sbin",

            // win commands added, for extra security
            "sys", "usr", "var", "root", "run", "windows", "program"
        };

        /// <summary>
        /// Both searchers are built once per type and match case-insensitively, so "BASH" and
        /// "Windows" also hit.
        /// </summary>
        private static readonly AhoCorasickStringSearcher _commandsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousCommands);
        private static readonly AhoCorasickStringSearcher _pathsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousPaths);

        /// Evaluates the <paramref name="value"/> given, looking for dangerous commands and path in input
        /// (that are usefull for terminal usage)
        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            if (string.IsNullOrEmpty(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            // Inputs of one or two characters are ignored, so two-letter commands such as "ls" or
            // "ps" only count inside longer input.
            if (value.Length <= 2)
            {
                return EvaluationResult.DONT_CARE;
            }

            // Plain alphanumeric input holds no separator, so it could never pass the character
            // check below.
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return EvaluationResult.DONT_CARE;
            }

            // early exit, we check first if it matches any characters we checked
            if (!ContainsRequiredExploitCharacters(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            // Either a whole-word command or a separator-prefixed folder is enough to flag the
            // input; the order only decides which search runs first.
            if (ContainsDangerousCommands(value) || ContainsDangerousPaths(value))
            {
                return EvaluationResult.WORTH_WATCHING;
            }

            return EvaluationResult.DONT_CARE;
        }

        private static bool ContainsDangerousCommands(string value)
        {
            foreach (var match in _commandsDict.Search(value))
            {
                // Matches are only counted as whole words: a letter or digit on either side, as in
                // "catalog" or "scat", rejects the match and the search moves on.
                var wordBefore = match.Index - 1;
                var wordAfter = match.Index + match.Word.Length;

                // avoid easy filtering
                if (wordBefore >= 0 && char.IsLetterOrDigit(value[wordBefore]))
                {
                    continue;
                }

                // avoid easy filtering
                if (wordAfter < value.Length && char.IsLetterOrDigit(value[wordAfter]))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static bool ContainsDangerousPaths(string value)
        {
            foreach (var match in _pathsDict.Search(value))
            {
                var wordBefore = match.Index - 1;

                // A match at index 0 is skipped, as nothing sits before it; "/etc" at the very
                // start counts.
                if (wordBefore < 0)
                {
                    continue;
                }

                // path means, path before || path after
                // we always need backslash/slash (path separator) before it, exemple: /etc/netstat, there is no bypass, there is always the separator.
                var c = value[wordBefore];

                // avoid easy filtering, only allow path separator before the command
                if (c == '\\' || c == '/')
                {
                    return true;
                }
            }

            return false;
        }

        // we search for at least 1 character that can be used as a command separator, whitespace included.
        // also allow \n due to log4shell.
        private static bool ContainsRequiredExploitCharacters(string value)
        {
            for (int index = 0; index < value.Length; ++index)
            {
                char currentChar = value[index];

                switch (currentChar)
                {
                    case '$':
                    case '&':
                    case ';':
                    case '<':
                    case '|':
                    case '>':
                    case '`':
                        return true;

                    default:
                        // Any whitespace counts, including newline and tab, so "cat /etc" passes
                        // on its space alone.
                        if (char.IsWhiteSpace(currentChar))
                        {
                            return true;
                        }
                        break;
                }
            }

            return false;
        }
    }
}
