using System;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.Assess;
using LanlaTra.Product.Protect.Assess.Events;
using LanlaTra.Product.Protect.Assess.Inputs;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using CallingContextUtil = LanlaTra.Product.Protect.ClassicProtectHelpers.CallingContextUtil;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities.AhoCorasick;
using NLog;
using static LanlaTra.Product.Protect.ProtectHelper;
using static System.StringComparison;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
	/// <summary>
	/// The "working protectrule" for command injection analysis.
	/// Warning: high-risk on performance. Be prudent.
	/// </summary>
	public class CmdiWorthWatchingChecker
	{
        /// <summary>
        /// Commands that each have a high risk of an exploit occurring
        /// </summary>
        private static readonly string[] DangerousCommands =
		{
			// Linux
			"bash", "cat", "chmod", "cp", "curl", "del", "dir", "echo", "fetch", "grep", "kill", "ls", "mkdir", "nc", "nestat", "ping", "ps", "pwd", "rm", "sh", "shutdown", "sleep", "system", "timeout", "touch", "uname", "wget", "whoami",
			
			// Windows. Compiled from:
			// https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/windows-commands
			// https://resources.infosecinstitute.com/topic/top-10-commands-used-in-a-wide-variety-of-attacks/
			"certutil", "cmd", "cmd.exe", "copy", "cscript", "deltree", "hostname", "ifconfig", "ipconfig", "mapisend", "move", "net", "netsh", "netstat", "ntdsutil", "powershell", "powershell.exe", "PowerShell_ISE", "psexec", "pskill", "qprocess", "query", "reg", "regedit", "regini", "rename", "sc", "shellrunas", "sysinfo", "systeminfo", "taskkill", "whoami", "winrm", "wmic", "wpeutil", "wscript"
		};

        /// <summary>
        /// Paths that can lead to an exploit in combination with a command
        /// </summary>
        private static readonly string[] DangerousPaths =
		{
			// Linux
			"tmp", "opt", "etc", "home", "mnt", "proc", "lib", "bin", "sbin", "sys", "usr", "var", "root", "run",
			// Windows
			"windows", "program"
		};

		/// <summary>
		/// A high performance string search algorithm that can search for 100 words in a string at the same time efficiently.
		/// </summary>
		private static readonly AhoCorasickStringSearcher _commandsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousCommands);
		/// <summary>
		/// Matching ignores case, so "CMD", "Bash" or "Windows" are found as readily as their
		/// lower-case forms.
		/// </summary>
		private static readonly AhoCorasickStringSearcher _pathsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, DangerousPaths);

		/// <summary>
		/// Determine if the given string contains patterns that are common to command injection attacks, but are
		/// unlikely to occur in a legitimate source.
		/// </summary>
		/// <param name="value">The string to be checked</param>
		/// <param name="traits">Traits of the string</param>
		/// <returns></returns>
		public static EvaluationResult Evaluate(string value, InputTraits traits)
		{
			// Length of the string is too short to have the resources to do this attack.
			if (string.IsNullOrEmpty(value) || value.Length < 3)
			{
				return EvaluationResult.DONT_CARE;
			}
			// Alphanumeric strings cannot be exploits
			if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
			{
				return EvaluationResult.DONT_CARE;
			}
			// Check the string for any characters commonly associated with exploit modifiers.
			if (!ContainsRequiredExploitCharacters(value))
			{
				return EvaluationResult.DONT_CARE;
			}
			// Command exploits in its true form is very dangerous (think the unix command rm -rf)
			// We check for patterns of these commands. If a pattern is found, the string is worth watching.
			if (ContainsDangerousCommands(value))
			{
				return EvaluationResult.WORTH_WATCHING;
			}
			// Dangerous paths are subsystems known to allow exploits
			if (ContainsDangerousPaths(value))
			{
				return EvaluationResult.WORTH_WATCHING;
			}
			return EvaluationResult.DONT_CARE;
		}

		private static bool ContainsDangerousCommands(string value)
		{
			// Holds the index one before a match, which may be -1 when the match starts the
			// string.
			var dataStart = 0;
			var dataEnd = 0;

			// Every match is tried in turn, so a command buried inside a word does not hide a
			// later standalone one.
			foreach (var m in _commandsDict.Search(value))
			{
				// If part of a word, skip it
				dataStart = m.Index - 1;
				// A letter or digit right before the match means it sits inside a longer word, as
				// "cat" in "concat"; punctuation or whitespace counts as a boundary.
				if (dataStart >= 0 && Char.IsLetterOrDigit(value[dataStart]))
				{
					continue;
				}

				// If part of a word, skip it
				dataEnd = m.Index + m.Word.Length;
				// The end check mirrors the start check, so "ls" in "also" is skipped while "ls;"
				// or "ls -la" counts.
				if (dataEnd < value.Length && Char.IsLetterOrDigit(value[dataEnd]))
				{
					continue;
				}

				return true;
			}

			return false;
		}

		private static bool ContainsDangerousPaths(string value)
		{
			var dataEnd = 0;
            char previous;
            foreach (var m in _pathsDict.Search(value))
			{
                // Look for a preceding path separator
                dataEnd = m.Index - 1;
                // A match at index 0 has nothing before it; a separator at index 0 counts, so
                // "/etc" at the very start is counted, as is "x /etc".
                if (dataEnd < 0)
                {
                    continue;
                }

                previous = value[dataEnd];
                // Only a forward or back slash in front makes it a path segment; the end of the
                // word is not checked, so "/etcetera" still matches.
                if (previous != '/' && previous != '\\')
                {
                    continue;
                }
                return true;
			}
			return false;
		}

		/// <summary>
		/// Does the string contain any of the common exploit modifier characters?
		/// </summary>
		/// <param name="value">String to check</param>
		/// <returns>Contains an exploitable character?</returns>
		private static bool ContainsRequiredExploitCharacters(string value)
		{
			// Strings that have no exploit modifier characters are not exploits.
			// exploit modifier character := a character that can alter how a command behaves, for example newline, or semicolon.
			for (var i = 0; i < value.Length; i++)
			{
				var c = value[i];
                // Any one of these shell operators is enough; the commands and paths are only
                // looked for after one is found.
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
                }

                // Whitespace counts because separating a command from its arguments needs a space,
                // tab or newline.
                if (Char.IsWhiteSpace(c))
                {
                    return true;
                }
			}
			return false;
		}
	}
}
