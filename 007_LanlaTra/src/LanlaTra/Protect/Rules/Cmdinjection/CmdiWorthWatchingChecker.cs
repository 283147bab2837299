/*
 * Classifies an input string as WORTH_WATCHING or DONT_CARE for command injection. Evaluate first
 * applies cheap rejections: empty, shorter than 3 characters, the AlphanumericOnly trait, or no
 * shell metacharacter or whitespace. It then searches two case-insensitive Aho-Corasick
 * dictionaries that the static constructor builds once and shares across all calls. One holds
 * command names that must stand as whole words, the other directory names that must follow a slash
 * or backslash.
 */
namespace LanlaTra.Protect.Rules.Cmdinjection
{
	public class CmdiWorthWatchingChecker
	{
		private static readonly string[] DangerousCommands;

		private static readonly string[] DangerousPaths;

		private static readonly LanlaTra.Utilities.AhoCorasick.AhoCorasickStringSearcher _commandsDict;

		private static readonly LanlaTra.Utilities.AhoCorasick.AhoCorasickStringSearcher _pathsDict;

		static CmdiWorthWatchingChecker()
		{
			CmdiWorthWatchingChecker.DangerousCommands = new string[]
			{
				"bash", "cat", "chmod", "cp", "curl", "del", "dir", "echo", "fetch", "grep",
				"kill", "ls", "mkdir", "nc", "nestat", "ping", "ps", "pwd", "rm", "sh",
				"shutdown", "sleep", "system", "timeout", "touch", "uname", "wget", "whoami", "certutil", "cmd",
				"cmd.exe", "copy", "cscript", "deltree", "hostname", "ifconfig", "ipconfig", "mapisend", "move", "net",
				"netsh", "netstat", "ntdsutil", "powershell", "powershell.exe", "PowerShell_ISE", "psexec", "pskill", "qprocess", "query",
				"reg", "regedit", "regini", "rename", "sc", "shellrunas", "sysinfo", "systeminfo", "taskkill", "whoami",
				"winrm", "wmic", "wpeutil", "wscript"
			};
			CmdiWorthWatchingChecker.DangerousPaths = new string[]
			{
				"tmp", "opt", "etc", "home", "mnt", "proc", "lib", "bin", "sbin", "sys",
				"usr", "var", "root", "run", "windows", "program"
			};
			// Both searchers use an ordinal ignore-case comparer, so "BASH" or "Etc" match the
			// lowercase entries too.
			CmdiWorthWatchingChecker._commandsDict = new LanlaTra.Utilities.AhoCorasick.AhoCorasickStringSearcher(LanlaTra.Utilities.AhoCorasick.CharComparer.OrdinalIgnoreCase, CmdiWorthWatchingChecker.DangerousCommands);
			CmdiWorthWatchingChecker._pathsDict = new LanlaTra.Utilities.AhoCorasick.AhoCorasickStringSearcher(LanlaTra.Utilities.AhoCorasick.CharComparer.OrdinalIgnoreCase, CmdiWorthWatchingChecker.DangerousPaths);
		}

		public static EvaluationResult Evaluate(string value, InputTraits traits)
		{
			if (string.IsNullOrEmpty(value))
			{
				return EvaluationResult.DONT_CARE;
			}
			// One- and two-character values are ignored even when they appear in the list, e.g.
			// "ls" (length 2) returns DONT_CARE.
			if (value.Length < 3)
			{
				return EvaluationResult.DONT_CARE;
			}
			if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
			{
				return EvaluationResult.DONT_CARE;
			}
			// This gate runs before the dictionary searches: "cat" alone returns DONT_CARE, while
			// "cat x" passes through its space.
			if (!CmdiWorthWatchingChecker.ContainsRequiredExploitCharacters(value))
			{
				return EvaluationResult.DONT_CARE;
			}
			// Commands are checked before paths, and either match alone is enough for
			// WORTH_WATCHING.
			if (CmdiWorthWatchingChecker.ContainsDangerousCommands(value))
			{
				return EvaluationResult.WORTH_WATCHING;
			}
			if (CmdiWorthWatchingChecker.ContainsDangerousPaths(value))
			{
				return EvaluationResult.WORTH_WATCHING;
			}
			return EvaluationResult.DONT_CARE;
		}

		private static bool ContainsDangerousCommands(string value)
		{
			foreach (LanlaTra.Utilities.AhoCorasick.WordMatch match in CmdiWorthWatchingChecker._commandsDict.Search(value))
			{
				// A hit counts only when neither neighbour is a letter or digit. In "concat x",
				// "cat" is found at index 3, but value[2] is 'n', so it is skipped. In "; cat x"
				// the neighbours are ' ' and ' ', so the method returns true.
				int before = match.Index - 1;
				int after = match.Index + match.Word.Length;
				if (before >= 0 && char.IsLetterOrDigit(value[before]))
				{
					continue;
				}
				if (after < value.Length && char.IsLetterOrDigit(value[after]))
				{
					continue;
				}
				return true;
			}
			return false;
		}

		private static bool ContainsDangerousPaths(string value)
		{
			foreach (LanlaTra.Utilities.AhoCorasick.WordMatch match in CmdiWorthWatchingChecker._pathsDict.Search(value))
			{
				// Only the preceding character is checked, not the following one. "/tmp" matches
				// at index 1 after '/', but "tmp" at index 0 has no predecessor and is skipped.
				int before = match.Index - 1;
				if (before >= 0)
				{
					char c = value[before];
					if (c == '/' || c == '\\')
					{
						return true;
					}
				}
			}
			return false;
		}

		private static bool ContainsRequiredExploitCharacters(string value)
		{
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
					return true;
				}
				// Any whitespace character qualifies, so every value containing a space passes
				// this gate.
				if (char.IsWhiteSpace(c))
				{
					return true;
				}
			}
			return false;
		}
	}
}
