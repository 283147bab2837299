using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Utilities
{
	public static class PathUtil
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("PathUtil");

		private const char WindowsDirectorySeparator = '\\';
		private const char LinuxDirectorySeparator = '/';

		[return: NotNullIfNotNull("input")]
		public static string TrimWhiteSpaceAndSuperfluousCharacters(string input)
		{
			if (input == null)
			{
				return null;
			}

			string trimmedPath = input.TrimStart();

			// Scans backwards so that trailing whitespace, backslashes, forward slashes and
			// periods are all stripped together, in any mix; "dir/file. \\" becomes "dir/file".
			for (int i = trimmedPath.Length - 1; i >= 0; i--)
			{
				char currentChar = trimmedPath[i];

				if (char.IsWhiteSpace(currentChar) || currentChar is WindowsDirectorySeparator)
				{
					continue;
				}

				switch (currentChar)
				{
					case LinuxDirectorySeparator:
					case '.':
						continue;

					default:
						return trimmedPath.Substring(0, i + 1);
				}
			}

			// Reached only when every character was whitespace, a separator or a period, so an
			// input such as "./ ." yields an empty string.
			return string.Empty;
		}

		[return: NotNullIfNotNull("path")]
		public static string GetFileExtension(string path)
		{
			string extension = null;

			if (path is null || string.IsNullOrEmpty(path))
			{
				return path;
			}

			try
			{
				int indexOfHostEnd = 0;

				bool isValidUri = Uri.TryCreate(path, UriKind.Absolute, out var uri);

				if (isValidUri)
				{
					int indexOfHost = path.IndexOf(uri.Host, StringComparison.InvariantCulture);

					if (indexOfHost > 0)
					{
						indexOfHostEnd = indexOfHost + uri.Host.Length;

						// An absolute URL with no period after its host has no extension at all.
						if (path.IndexOf('.', indexOfHostEnd) == -1)
						{
							extension = string.Empty;
							return extension;
						}
					}
				}

				int indexOfQueryString = path.IndexOf('?', indexOfHostEnd);
				// A '?' at index 0 is not treated as a query string, because the test is strictly
				// greater than zero.
				bool pathContainsQueryString = indexOfQueryString > 0;

				int startIndex;
				if (pathContainsQueryString)
				{
					// Searching starts after the host if there is one, else at index 0, so a period
					// in the host is not picked up.
					startIndex = FindLastPeriodBeforeEndIndex(path, indexOfHostEnd > 0 ? indexOfHostEnd : -1, indexOfQueryString);
				}
				else if (indexOfHostEnd != 0)
				{
					startIndex = FindLastPeriodBeforeEndIndex(path, indexOfHostEnd, path.Length);
				}
				else
				{
					startIndex = path.LastIndexOf('.');
				}

				if (startIndex == -1)
				{
					extension = string.Empty;
					return extension;
				}

				// A slash after the period means the period belongs to a directory segment, as in
				// "a.b/c", so Path.GetExtension cannot be trusted here.
				bool slashAfterExtension = path.IndexOf('/', startIndex) > startIndex;

				// Contains weird characters that will break Path.GetExtension
				if (pathContainsQueryString || slashAfterExtension || HasInvalidPathChars(path))
				{
					extension = DetermineExtension(path, startIndex, indexOfQueryString);
					return extension;
				}

				string systemExtension = Path.GetExtension(path);
				if (!string.IsNullOrEmpty(systemExtension))
				{
					// ToLower without a culture lowercases by the current culture, whereas
					// DetermineExtension uses the invariant culture.
					extension = systemExtension.ToLower();
					return extension;
				}
			}
			catch (Exception exception)
			{
				Logger.Warn(exception, $"Unhandled exception determining extension of path: '{DalteNo.Logs.Log.Mask(path, "path")}'.");
			}

			return string.Empty;
		}

		private static int FindLastPeriodBeforeEndIndex(string path, int index, int endIndex)
		{
			// A negative start index is clamped to 0 for the search. A held period is skipped, and
			// it is what gets returned when no later period exists; with none held, -1 is.
			int startIndex = index < 0 ? 0 : index < path.Length && path[index] == '.' ? index + 1 : index;
			int heldPeriod = index >= 0 && startIndex > index ? index : -1;

			int indexOfPeriod = path.IndexOf('.', startIndex);

			// When the search comes back with -1, the period already held is the last one, so
			// that one is returned.
			if (indexOfPeriod < startIndex)
			{
				return heldPeriod;
			}

			// Each recursion moves one period further on; a period that lies at or past
			// endIndex is not taken and the previous one is returned.
			if (indexOfPeriod < endIndex)
			{
				return FindLastPeriodBeforeEndIndex(path, indexOfPeriod, endIndex);
			}

			return heldPeriod;
		}

		private static string DetermineExtension(string path, int indexOfPeriod, int indexOfQueryString)
		{
			int i = indexOfPeriod;

			for (; i < path.Length; i++)
			{
				char c = path[i];
				if (c == '/')
				{
					break;
				}
			}

			// The extension runs from the period up to the next '/' or the end of the string; for
			// "a.php/x" with the period at 1 it is ".php".
			int length = i - indexOfPeriod;

			// When a query string comes before that point, the extension is cut off at the '?';
			// for "a.js?x=1" this gives ".js".
			if (indexOfQueryString > -1 && i > indexOfQueryString)
			{
				length = indexOfQueryString - indexOfPeriod;
			}

			if (indexOfPeriod + length <= path.Length && length > 0)
			{
				return path.Substring(indexOfPeriod, length).ToLower(System.Globalization.CultureInfo.InvariantCulture);
			}

			return string.Empty;
		}

		public static bool HasInvalidPathChars(string path)
		{
			char[] invalidPathChars = Path.GetInvalidPathChars();

			for (int i = 0; i < invalidPathChars.Length; i++)
			{
				char c = invalidPathChars[i];

				if (path.Contains(c))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>The proper way to compare pathnames in Windows is case-insensitively.
		/// If you want to enforce the actual case of a path, you need to examine the current case of the file or directory and
		/// then rename it.</summary>
		public static string GetFullNameWithCorrectCase(this FileSystemInfo fileOrFolder)
		{
			if (fileOrFolder == null)
			{
				throw new ArgumentNullException();
			}

			// A path that does not exist has no on-disk case to look up, so it is returned exactly
			// as given.
			var exists = fileOrFolder.Exists;

			if (!exists)
				return fileOrFolder.FullName;

			return GetCorrectCaseOfParentFolder(fileOrFolder.FullName);
		}

		private static string GetCorrectCaseOfParentFolder(string fileOrFolder)
		{
			// The method recurses up to the root, where GetDirectoryName returns null; the root is
			// returned with its trailing separators removed.
			var parent = Path.GetDirectoryName(fileOrFolder);
			var filename = Path.GetFileName(fileOrFolder);
			if (parent == null)
				return fileOrFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			// case insensitive
			if (Directory.Exists(parent))
			{
				// Because the file name is used as a search pattern, the match is case-insensitive
				// and the entry's name comes back in its stored case. If nothing matches, the
				// caller's case is kept.
				var caseCorrectFileEntries = Directory.GetFileSystemEntries(parent, filename);
				var firstOrDefault = caseCorrectFileEntries.FirstOrDefault();
				if (firstOrDefault != null)
					filename = Path.GetFileName(firstOrDefault);
			}

			return GetCorrectCaseOfParentFolder(parent) + Path.DirectorySeparatorChar + filename;
		}


		public static string ResolveCurrentAndParentComponents(string path, char directorySeparator)
		{
			if (path is null)
			{
				throw new ArgumentNullException(nameof(path));
			}

			switch (directorySeparator)
			{
				case LinuxDirectorySeparator:
				case WindowsDirectorySeparator:
					break;

				default:
					throw new ArgumentException("Unknown directory separator.", nameof(directorySeparator));
			}

			StringBuilder resolvedPath = new StringBuilder();

			// Holds the index in resolvedPath of each separator appended so far, so that a ".."
			// can remove the last component.
			Stack<int> directorySeparatorIndices = new Stack<int>();

			int charCount = 0;

			for (int i = 0; i < path.Length; i++)
			{
				switch (path[i])
				{
					case LinuxDirectorySeparator:
					case WindowsDirectorySeparator:

						// A single '.' component, as in "a/./b", is dropped, and the separator
						// that follows it is dropped too.
						if (charCount == 1)
						{
							charCount = 0;
							break;
						}

						if (charCount >= 2)
						{
							if (directorySeparatorIndices.Count == 0)
							{
								// A ".." with no earlier component to climb out of leaves the
								// whole path unresolved.
								return path;
							}

							int popped;

							if (directorySeparatorIndices.Count == 1)
							{
								if(resolvedPath.Length == 1)
								{
									return path;
								}

								popped = directorySeparatorIndices.Pop();

								// With only one separator recorded, everything up to and including
								// it is removed; for example "a/../b" becomes "b".
								resolvedPath.Remove(0, popped + 1);
							}
							else if (directorySeparatorIndices.Count >= 2)
							{
								popped = directorySeparatorIndices.Pop();
								int peek = directorySeparatorIndices.Peek();

								// This removes the last component together with its trailing
								// separator, which keeps the separator before it in place.
								resolvedPath.Remove(peek + 1, popped - peek);
							}

							charCount = 0;
							break;
						}

						// Skips a second separator directly after one already appended, so "a//b"
						// collapses into a single separator. A lone separator at index 0 is always
						// kept.
						if (!(directorySeparatorIndices.Count > 0 && directorySeparatorIndices.Peek() != 0 && directorySeparatorIndices.Peek() == resolvedPath.Length - 1))
						{
							resolvedPath.Append(directorySeparator);

							directorySeparatorIndices.Push(resolvedPath.Length - 1);
						}

						charCount = 0;

						break;

					default:

						// Problems like the current and parent diretory specifiers have to occur at the beginning of a new component in the path,
						// denoted by a directory separator or the current or parent directory specifier
						if (path[i] == '.')
						{
							char previousChar = resolvedPath.Length > 0 ? resolvedPath[resolvedPath.Length - 1] : '\0';

							// A '.' counts toward "." or ".." only at the start of a component;
							// anywhere else it is copied as an ordinary character.
							if (resolvedPath.Length == 0 || previousChar == WindowsDirectorySeparator || previousChar == LinuxDirectorySeparator || previousChar == '.')
							{
								charCount++;

								break;
							}

							resolvedPath.Append(path[i]);

							break;
						}

						// Periods that were counted but turned out to begin a name such as ".git"
						// are written back before the character that follows them.
						if (charCount > 0)
						{
							for (var j = 0; j < charCount; j++)
							{
								resolvedPath.Append('.');
							}
						}

						resolvedPath.Append(path[i]);

						charCount = 0;

						break;
				}
			}

			if (charCount >= 2)
			{
				// A trailing parent marker is resolved as though a separator followed it.
				string withSeparator = path + directorySeparator;
				string resolved = ResolveCurrentAndParentComponents(withSeparator, directorySeparator);
				return resolved == withSeparator ? path : resolved;
			}

			return resolvedPath.ToString();
		}
	}
}
