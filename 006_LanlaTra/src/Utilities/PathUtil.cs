using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DalteNo.Logs;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Path and URI helpers. They accept both '\' and '/' regardless of the host OS.
    /// </summary>
    public static class PathUtil
    {
        private const char WindowsDirectorySeparator = '\\';
        private const char LinuxDirectorySeparator = '/';

        /// <summary>
        /// Removes whitespace and also stray backslashes and periods from the beginning and end of an input string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string TrimWhiteSpaceAndSuperfluousCharacters(string input)
        {
            // Only leading whitespace is trimmed. Leading slashes and periods are kept.
            var result = input.TrimStart();

            // Scans back over trailing whitespace, slashes and periods. For example, " a/b/. "
            // gives "a/b".
            var index = result.Length - 1;

            for (; index >= 0; index--)
            {
                var ch = result[index];

                if (!char.IsWhiteSpace(ch) && ch != WindowsDirectorySeparator && ch != LinuxDirectorySeparator && ch != '.')
                {
                    break;
                }
            }

            // An input made only of those characters becomes an empty string. A null input throws
            // at TrimStart.
            return index == result.Length - 1 ? result : result.Substring(0, index + 1);
        }

        /// <summary>
        /// Determines the file extension of a given URI, ignoring any paths or query strings.  
        /// </summary>
        /// <param name="path"></param>
        /// <returns>the file extension as a string, beginning with a period.  Empty string if no extension is found.</returns>
        public static string GetFileExtension(string path)
        {
            // A null input returns null, not an empty string.
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }

            try
            {
                var hostIndex = 0;

                // Quick check if the path is a URI for the current host.
                // If so, increment the index so we only parse the extension from directories and the file name.
                if (Uri.TryCreate(path, UriKind.Absolute, out var pathUri))
                {
                    var index = path.IndexOf(pathUri.Host, StringComparison.InvariantCulture);
                    if (index > 0)
                    {
                        hostIndex = index + pathUri.Host.Length;

                        // There should be at least one period after the host in the URI
                        if (path.IndexOf('.', hostIndex) == -1)
                        {
                            return string.Empty;
                        }
                    }
                }

                var queryStringIndex = path.IndexOf('?', hostIndex);
                // A '?' at position 0 counts as no query string.
                var hasQueryString = queryStringIndex > 0;

                int extensionIndex;
                if (hasQueryString)
                {
                    // Starts after the host if there is one, else at 0. This finds the last period before the
                    // '?', or the first period after it if none comes before.
                    extensionIndex = FindLastPeriodBeforeEndIndex(path, hostIndex > 0 ? hostIndex : -1, queryStringIndex);
                }
                else if (hostIndex == 0)
                {
                    // With a host, a plain LastIndexOf could land on a period inside the host, so
                    // that case is handled separately.
                    extensionIndex = path.LastIndexOf('.');
                }
                else
                {
                    extensionIndex = FindLastPeriodBeforeEndIndex(path, hostIndex, path.Length);
                }

                if (extensionIndex == -1)
                {
                    return String.Empty;
                }

                // A '/' after the period means the period belongs to a directory name, such as
                // "a.b/c".
                var hasPathSeparatorAfterExtension = path.IndexOf('/', extensionIndex) > extensionIndex;

                // Path.GetExtension would mis-parse or throw on these inputs, so the extension is
                // sliced manually.
                if (hasQueryString || hasPathSeparatorAfterExtension || HasInvalidPathChars(path))
                {
                    return DetermineExtension(path, extensionIndex, queryStringIndex);
                }

                // Still try to use the Path class for extensions. If this fails, parse the URI manually.
                var extension = Path.GetExtension(path);
                if (!string.IsNullOrEmpty(extension))
                {
                    // The lowercasing here is culture-sensitive, unlike DetermineExtension, which
                    // uses the invariant culture.
                    return extension.ToLower();
                }
            }
            catch (Exception e)
            {
                var message = "Unhandled exception determining extension of path:" + path + ".";
                Logging.GlobalLogger.Warn(e, message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Recursively jumps to each later period until it passes endIndex. It returns the last
        /// period before endIndex, or the first period past it. It returns index if no further
        /// period exists.
        /// </summary>
        private static int FindLastPeriodBeforeEndIndex(string path, int index, int endIndex)
        {
            // A period already held at index is kept and the search moves past it.
            var heldPeriod = index >= 0 && index < path.Length && path[index] == '.' ? index : -1;
            var searchIndex = heldPeriod >= 0 ? index + 1 : index > 0 ? index : 0;
            var tempIndex = path.IndexOf('.', searchIndex);

            if (tempIndex >= searchIndex && tempIndex < endIndex)
            {
                return FindLastPeriodBeforeEndIndex(path, tempIndex, endIndex);
            }

            return heldPeriod;
        }

        private static string DetermineExtension(string path, int indexOfPeriod, int indexOfQueryString)
        {
            // The extension runs up to the next '/' or the end of the string.
            var indexOfEndOfExtension = indexOfPeriod;
            while (indexOfEndOfExtension < path.Length)
            {
                if (path[indexOfEndOfExtension] == LinuxDirectorySeparator)
                {
                    break;
                }
                indexOfEndOfExtension++;
            }

            var lengthOfExtension = indexOfEndOfExtension - indexOfPeriod;
            
            // It is cut short at the query string. For example, "/a.js?x" gives ".js".
            if (indexOfQueryString > -1 && indexOfEndOfExtension > indexOfQueryString)
            {
                lengthOfExtension = indexOfQueryString - indexOfPeriod;
            }

            // A zero length, for example when '/' directly follows the period, yields an empty
            // string.
            if (indexOfPeriod + lengthOfExtension <= path.Length && lengthOfExtension > 0)
            {
                return path.Substring(indexOfPeriod, lengthOfExtension).ToLower(CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        public static bool HasInvalidPathChars(string path)
        {
            foreach (var ch in Path.GetInvalidPathChars())
            {
                if (path.Contains(ch))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the correct case of any given file on the disk, with the path as the file is named on the disk,
        /// not how the path is expressed in the given fileOrFolder string.
        /// </summary>
        /// <param name="fileOrFolder"></param>
        /// <returns></returns>
        public static string GetFullNameWithCorrectCase(this FileSystemInfo fileOrFolder)
        {
            // Parameterless ArgumentNullException: no parameter name is reported.
            if (fileOrFolder == null)
            {
                throw new ArgumentNullException();
            }

            // For a path that does not exist, the FullName is returned with its case unchanged.
            return fileOrFolder.Exists ? GetCorrectCaseOfParentFolder(fileOrFolder.FullName) : fileOrFolder.FullName;
        }

        private static string GetCorrectCaseOfParentFolder(string fileOrFolder)
        {
            // GetDirectoryName returns null at a root, which ends the recursion.
            var parentFolder = Path.GetDirectoryName(fileOrFolder);
            var fileOrFolderName = Path.GetFileName(fileOrFolder);

            if (parentFolder == null)
            {
                // we have reached the root of the path, trim off the trailing path separator since it will be readded
                return fileOrFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            if (Directory.Exists(parentFolder))
            {
                // search the fileOrFolder that's in the parentFolder with the correct case - fast operation
                var fullNameWithCorrectCaseOrDefault = Directory.GetFileSystemEntries(parentFolder, fileOrFolderName)
                    .FirstOrDefault();
                if (fullNameWithCorrectCaseOrDefault != null)
                {
                    fileOrFolderName = Path.GetFileName(fullNameWithCorrectCaseOrDefault);
                }
            }

            // recursively call this function for the parent folder and then append the fileOrFolder
            return GetCorrectCaseOfParentFolder(parentFolder) + Path.DirectorySeparatorChar + fileOrFolderName;
        }

        /// <summary>
        /// Resolves and simplifies a filepath containing '.' or '..' components, replacing these accordingly.
        /// </summary>
        /// <param name="path">A string representation of a file path</param>
        /// <returns></returns>
        public static string ResolveCurrentAndParentComponents(string path, char directorySeparator)
        {
            // Resolves '.' and '..' in one pass. backslashIndices holds the sb positions of
            // emitted separators, so '..' can cut back to the previous one. Every separator in the
            // output is replaced with directorySeparator.
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (directorySeparator != WindowsDirectorySeparator && directorySeparator != LinuxDirectorySeparator)
            {
                throw new ArgumentException("Unknown directory separator.", nameof(directorySeparator));
            }

            var sb = new StringBuilder();
            var backslashIndices = new Stack<int>();
            var period = 0;
            for (var index = 0; index < path.Length; index++)
            {
                var character = path[index];
                if (character == WindowsDirectorySeparator || character == LinuxDirectorySeparator)
                {
                    if (period == 1)
                    {
                        // current directory, don't append
                        period = 0;
                    }
                    else if (period >= 2)
                    {
                        // / up a directory
                        if (backslashIndices.Count == 0)
                        {
                            // A '..' with nothing to climb out of returns the input unchanged
                            // instead of an error.
                            return path;
                        }

                        if (backslashIndices.Count == 1)
                        {
                            if (sb.Length == 1)
                            {
                                // superfluous, can't remove the only dir path
                                return path;
                            }

                            var count = backslashIndices.Pop();
                            // Removes from the start through the only separator, dropping the
                            // first segment.
                            sb.Remove(0, count + 1);
                        }
                        else if (backslashIndices.Count >= 2)
                        {
                            var count = backslashIndices.Pop();
                            var index2 = backslashIndices.Peek();
                            // Removes the last segment and its trailing separator. For example,
                            // "a/b/" with '..' becomes "a/".
                            sb.Remove(index2 + 1, count - index2);
                        }
                        period = 0;

                    }
                    else
                    {
                        // check peek is not where its trying to insert a directorySeparator twice in a row
                        // and check the stack/stringbuilder is not empty (the first character is a / or \)
                        if (backslashIndices.Count == 0 || backslashIndices.Peek() == 0 ||
                            backslashIndices.Peek() != ((sb.Length) - 1))
                        {
                            sb.Append(directorySeparator);
                            backslashIndices.Push(sb.Length - 1);
                        }
                        period = 0;
                    }
                }
                else if (character == '.')
                {
                    // A period only counts toward '.'/'..' at the start of a segment. Elsewhere it
                    // is a literal character.
                    var previousChar = sb.Length > 0 ? sb[sb.Length - 1] : 0;
                    if (sb.Length == 0 || previousChar == WindowsDirectorySeparator ||
                        previousChar == LinuxDirectorySeparator || previousChar == '.')
                    {
                        period++;
                    }
                    else
                    {
                        sb.Append(path[index]);
                    }
                }
                else
                {
                    // Periods counted at the start of a segment that turn out to be part of a
                    // name, like ".git", are written back.
                    for (var i = 0; i < period; i++)
                    {
                        sb.Append('.');
                    }

                    sb.Append(path[index]);
                    period = 0;
                }
            }

            // A trailing "." is dropped, and a trailing ".." is resolved as though a separator
            // followed it.
            if (period >= 2)
            {
                var withSeparator = path + directorySeparator;
                var resolved = ResolveCurrentAndParentComponents(withSeparator, directorySeparator);
                return resolved == withSeparator ? path : resolved;
            }

            return sb.ToString();
        }
    }
}
