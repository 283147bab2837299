using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DalteNo.Logs;
using NLog;
namespace LanlaTra.Utilities
{
    /// <summary>
    /// Static utilities for working with file paths.
    /// </summary>
    public static class PathUtil
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PathUtil));
        private const char WindowsDirectorySeparator = '\\';
        private const char LinuxDirectorySeparator = '/';

        /// <summary>
        /// Trims the provided <paramref name="input"/> of leading WhiteSpace and of trailing
        /// WhiteSpace, dots and path directory separator characters. Correctly handles
        /// single character paths.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [return: NotNullIfNotNull("input")]
        public static string TrimWhiteSpaceAndSuperfluousCharacters(string input)
        {
            if(input == null)
            {
                return null;
            }

            // Only leading whitespace goes here; trailing whitespace, dots and separators are
            // stripped by the backward scan below.
            var result = input.TrimStart();

            int index;
            char testChar;
            // The scan stops at the first character that is not whitespace, a separator or a dot,
            // so "a/b/.." becomes "a/b" and "  x.\\ " becomes "x". If every character is
            // trimmable, index ends at -1 and the result is empty.
            for(index = result.Length - 1; // start at the end
                index >= 0; // don't walk off the beginning of the string while checking
                --index)
            {
                testChar = result[index];

                if(Char.IsWhiteSpace(testChar) || testChar == WindowsDirectorySeparator)
                {
                    continue; // skip whitespace and windows (backslash) directory separators
                }

                switch(testChar)
                {
                case LinuxDirectorySeparator: // skip linux (forwardslash) directory separators
                    continue;

                case '.': // skip trailing dots
                    continue;

                default:
                    break;
                }

                break;
            }

            // Substring is skipped when nothing was trimmed so the original instance is returned
            // unchanged.
            return (index != result.Length - 1) ? result.Substring(0, index + 1) : result;
        }

        /// <summary>
        /// Determines the file extension from the specified path.
        /// </summary>
        /// <param name="path">
        /// The path to extract the file extension from.
        /// </param>
        /// <returns>
        /// The file extension including the dot prefix.
        /// </returns>
        [return: NotNullIfNotNull("path")]
        public static string GetFileExtension(string path)
        {
            if (path == null)
            {
                return path;
            }

            // Null was handled above, so this catches only the empty string, which is returned as
            // is.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            try
            {
                int startIndex = 0;

                // For an absolute URI the search starts after the host, so dots inside the host
                // name ("example.com") are never taken as an extension.
                if (System.Uri.TryCreate(path, UriKind.Absolute, out Uri uri))
                {
                    var indexOfHost = path.IndexOf(uri.Host, StringComparison.InvariantCulture);

                    // indexOfHost is 0 or -1 for inputs such as local file paths whose host text
                    // is not found after a scheme, leaving startIndex at 0.
                    if (indexOfHost > 0)
                    {
                        startIndex = indexOfHost + uri.Host.Length;

                        if (path.IndexOf('.', startIndex) == -1)
                        {
                            return string.Empty; // nothing after the host contains an extension
                        }
                    }
                }

                int indexOfQuestionMark = path.IndexOf('?', startIndex);
                // A '?' at position 0 is not treated as a query, since there would be no path
                // before it.
                bool hasQuery = indexOfQuestionMark > 0;

                // endIndex is the position of the period that starts the extension, or -1 when
                // none is found.
                int endIndex = hasQuery // the starting point for examining the extension within the raw path
                    ? FindLastPeriodBeforeEndIndex(path, startIndex > 0 ? startIndex : -1, indexOfQuestionMark) // if the url has a querystring, look for the extension before the questionmark
                    : (startIndex == 0 // if startIndex is 0
                        ? path.LastIndexOf('.') // we haven't broken the url into pieces yet
                        : FindLastPeriodBeforeEndIndex(path, startIndex, path.Length)); // find the first period after the host and look forward from there

                if (endIndex == -1)
                {
                    return string.Empty; // url doesn't contain an extension
                }

                // True when a '/' follows the period, for example "/a.b/c"; this counts as a
                // well-formed path and goes to DetermineExtension, which then stops at that '/'.
                bool lastPeriodIsInPath = path.IndexOf('/', endIndex) > endIndex;
                if (hasQuery || lastPeriodIsInPath || !HasInvalidPathChars(path))
                {
                    // we don't want to use System.IO.Path.GetExtension to parse out the extension most 
                    // of the time because it allows illegal path characters, doesn't handle url querystrings, etc. 
                    // if we can detect a valid url by passing a well-formed url or other valid file path 
                    // characters, we can do extension parsing directly to produce more reliable results
                    return DetermineExtension(path, endIndex, indexOfQuestionMark);
                }

                // Path.GetExtension is used only when the path has no query, no '/' after the
                // period and contains characters from Path.GetInvalidPathChars.
                var legacyResult = Path.GetExtension(path); // url is not well-formed or has other path anomalies, fall back to default .NET behavior

                if (!string.IsNullOrEmpty(legacyResult))
                {
                    return legacyResult.ToLower();
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with the path masked and the method then returns an
                // empty string instead of throwing.
                Logger.Warn(ex, $"Unhandled exception determining extension of path: '{Log.Mask(path, "path")}'.");
            }

            return string.Empty;
        }

        /// <summary>
        /// Walks forward from period to period and returns the position of the last period found
        /// before endIndex, or -1 when there is none. A period at or beyond endIndex is not taken.
        /// Example: "/a.b.c?x" with index -1 and endIndex 6 returns 4.
        /// </summary>
        private static int FindLastPeriodBeforeEndIndex(string path, int index, int endIndex)
        {
            // A period already held at index is kept and the search moves past it.
            int heldPeriod = (index >= 0 && index < path.Length && path[index] == '.') ? index : -1;
            int start = (heldPeriod >= 0) ? index + 1 : (index > 0) ? index : 0;

            int firstPeriodAfterFileRoot = path.IndexOf('.', start);
            if (firstPeriodAfterFileRoot == -1 || firstPeriodAfterFileRoot >= endIndex)
            {
                return heldPeriod;
            }

            return FindLastPeriodBeforeEndIndex(path, firstPeriodAfterFileRoot, endIndex);
        }

        /// <summary>
        /// The extension runs from the period up to the first '/' after it, or up to the query '?'
        /// when that comes first. Example: "/f.JS?v=1" with period 2 and query 5 gives ".js".
        /// </summary>
        private static string DetermineExtension(string path, int indexOfPeriod, int indexOfQueryString)
        {
            int i;
            for (i = indexOfPeriod; i < path.Length; i++)
            {
                if (path[i] == '/')
                {
                    break;
                }
            }

            int extensionLength = i - indexOfPeriod;

            if (i > indexOfQueryString && indexOfQueryString > -1)
            {
                extensionLength = indexOfQueryString - indexOfPeriod;
            }

            // A zero or negative length means the period sits at or after the '?' or the '/', so
            // no extension is reported.
            if ((indexOfPeriod + extensionLength) > path.Length || extensionLength <= 0)
            {
                return string.Empty;
            }

            return path.Substring(indexOfPeriod, extensionLength).ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Determines if the path contains invalid filename/path characters.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>True if the path contains invalid characters.</returns>
        public static bool HasInvalidPathChars(string path)
        {
            // The set returned by Path.GetInvalidPathChars depends on the platform, so the same
            // path can pass on one operating system and fail on another.
            var pathChars = Path.GetInvalidPathChars();

            for (int i = 0; i < pathChars.Length; i++)
            {
                var pathChar = pathChars[i];

                if (path.Contains(pathChar))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the name of the full filename with correct case along the full parent folder path.
        /// </summary>
        /// <param name="fileOrFolder"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static string GetFullNameWithCorrectCase(this FileSystemInfo fileOrFolder)
        {
            if (fileOrFolder == null)
            {
                // No parameter name is passed, so the exception message does not name the
                // argument.
                throw new ArgumentNullException();
            }

            // Case is corrected only for an entry that exists; otherwise FullName is returned
            // untouched.
            if (fileOrFolder.Exists)
            {
                return GetCorrectCaseOfParentFolder(fileOrFolder.FullName);
            }

            return fileOrFolder.FullName;
        }

        /// <summary>
        /// Recurses up to the root, replacing each segment with the on-disk spelling of the first
        /// entry that matches it. Segments with no match keep the case they were given.
        /// </summary>
        private static string GetCorrectCaseOfParentFolder(string fileOrFolder)
        {
            var parent = Path.GetDirectoryName(fileOrFolder);
            var lastPart = Path.GetFileName(fileOrFolder);

            string caseCorrected = null;
            if (parent != null)
            {
                if (Directory.Exists(parent))
                {
                    // Look for any entries in the directory that match our filename
                    // and return the first result.
                    var result = Directory.GetFileSystemEntries(parent, lastPart)
                                            .FirstOrDefault();

                    // If there was a result found
                    if (result != null)
                    {
                        // Set the case-corrected filename value
                        caseCorrected = Path.GetFileName(result);
                    }
                }

                // The parent is case-corrected first, then the separator and this segment are
                // appended.
                return $"{GetCorrectCaseOfParentFolder(parent)}{Path.DirectorySeparatorChar}{caseCorrected ?? lastPart}";
            }

            // We only get here at the root, normalize the string.
            return fileOrFolder.TrimEnd(new[]{
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            });
        }

        /// <summary>
        /// Lexically resolves the path represented by <paramref name="path"/>.
        /// <para>
        /// Namely, parses and lexically resolves "." (current) or ".." (parent)
        /// path components occurring in the input <paramref name="path"/>, writing
        /// the specified <paramref name="directorySeparator"/> for every separator in the process.
        /// Redundant directory separators are also collapsed into one.
        /// </para>
        /// </summary>
        /// <param name="path">
        /// The input path to parse and lexically resolve.
        /// </param>
        /// <param name="directorySeparator">
        /// The platform-specific directory seperator to use when reassembling
        /// the lexically-resolved path.
        /// </param>
        /// <returns>
        /// A path with "." or ".." path components removed, where 
        /// directory separators are collapsed into one, or the input path
        /// if a parent component cannot be resolved.
        /// </returns>
        public static string ResolveCurrentAndParentComponents(string path, char directorySeparator)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            switch (directorySeparator)
            {
            case WindowsDirectorySeparator:
            case LinuxDirectorySeparator:
                break;

            default:
                throw new ArgumentException("Unknown directory separator.", nameof(directorySeparator));
            }

            var accumulator = new StringBuilder();

            // Holds the accumulator positions of the separators written so far; the top is the
            // most recent one, which ".." removal depends on.
            var pathSeparatorPositions = new Stack<int>();
            int dotCount = 0;

            for (int i = 0; i < path.Length; i++)
            {
                char current = path[i];

                if (current == WindowsDirectorySeparator || current == LinuxDirectorySeparator) // convert mixed-separated paths to be uniform
                {
                    // A lone "." before a separator is dropped, so "a/./b" becomes "a/b".
                    if (dotCount == 1)
                    {
                        dotCount = 0;
                        continue; // handle and collapse "/./" (singular)
                    }

                    // Two or more dots followed by a separator are treated as a parent reference.
                    // "..." counts as three dots and is handled like "..".
                    if (dotCount >= 2)
                    {
                        // Handle backtracking by removing the previous path component.

                        if (pathSeparatorPositions.Count == 0)
                        {
                            // With no earlier separator there is nothing to climb to, so the input
                            // is returned unchanged, unnormalized.
                            return path; // nothing to backtrack to, fall back to input value
                        }

                        if (pathSeparatorPositions.Count == 1)
                        {
                            if (accumulator.Length == 1)
                            {
                                return path; // fall back to input value, path is only the root "/", which is valid
                            }

                            int previousPosition = pathSeparatorPositions.Pop();
                            // Removes everything up to and including the only separator.
                            accumulator.Remove(0, previousPosition + 1);
                        }
                        else
                        {
                            // Handle multi-traversal.
                            // e.g., "/Users/user/../" => "/Users/"

                            int afterLastPosition = pathSeparatorPositions.Pop(),
                                beforeLastPosition = pathSeparatorPositions.Peek();

                            // Removes the last segment and its trailing separator. Example:
                            // accumulator "/Users/user/" with separators at 0, 6 and 11 pops 11,
                            // peeks 6 and removes 5 characters, leaving "/Users/".
                            accumulator.Remove(beforeLastPosition + 1, afterLastPosition - beforeLastPosition);
                        }

                        dotCount = 0; // reset '.' count
                        continue;
                    }

                    // A separator is written unless one was just written, so "a//b" collapses to
                    // "a/b". The Peek() == 0 test lets a second separator follow a leading one,
                    // which keeps a leading "//".
                    if (pathSeparatorPositions.Count == 0 || pathSeparatorPositions.Peek() == 0 || pathSeparatorPositions.Peek() != accumulator.Length - 1) // last condition == avoid redundant separators ("/" => "//")
                    {
                        accumulator.Append(directorySeparator);
                        pathSeparatorPositions.Push(accumulator.Length - 1);
                    }
                    // else redundant slashes, skip

                    continue;
                }

                if (current == '.')
                {
                    // Dots are counted, not written, only at the start of a segment. A dot inside
                    // a name such as "f.txt" is appended directly.
                    if (accumulator.Length == 0 ||
                        accumulator[accumulator.Length - 1] == WindowsDirectorySeparator ||
                        accumulator[accumulator.Length - 1] == LinuxDirectorySeparator ||
                        accumulator[accumulator.Length - 1] == '.')
                    {
                        ++dotCount;
                    }
                    else
                    {
                        accumulator.Append(current);
                    }

                    continue;
                }

                // Dots counted at the start of a segment that turned out to be a name (".git") are
                // written back before its first other character.
                for (int index = 0; index < dotCount; index++)
                {
                    accumulator.Append('.');
                }

                accumulator.Append(current);
                dotCount = 0;
            }

            // A trailing "/." is dropped, and a trailing "/.." is resolved as though a separator
            // followed it.
            if (dotCount >= 2)
            {
                string withSeparator = path + directorySeparator;
                string resolved = ResolveCurrentAndParentComponents(withSeparator, directorySeparator);
                return resolved == withSeparator ? path : resolved;
            }

            return accumulator.ToString();
        }
    }
}
