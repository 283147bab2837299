/*
 * Answers whether a path is a rooted, non-UNC path to an existing file or directory. The listed
 * path and permission exceptions are swallowed and reported as false, so callers get a plain yes
 * or no.
 */
using System;
using System.IO;
using System.Security;

namespace DalteNo.Utilities
{
    public static class FileUtil
    {
        /// <summary>
        /// Checks if a FULL file path is valid and exists.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsFullFilePathValidAndExist(string path)
        {
            // Paths starting with two backslashes (UNC network shares) are rejected before any
            // file system access.
            if (string.IsNullOrEmpty(path) || path.StartsWith("\\\\"))
            {
                return false;
            }
            var isValid = false;

            try
            {
                // Relative paths such as "logs\a.txt" are not resolved against the working
                // directory; they leave isValid false.
                if (Path.IsPathRooted(path))
                {
                    // FileInfo.Exists is false for a directory, so a folder path returns false
                    // here.
                    isValid = (new FileInfo(path)).Exists;
                }
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (NotSupportedException) { }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }

            return isValid;
        }

        /// <summary>
        /// Checks if a folder exists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsDirectoryValid(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith("\\\\"))
            {
                return false;
            }
            var isValid = false;

            try
            {
                if (Path.IsPathRooted(path))
                {
                    // DirectoryInfo.Exists is false when the path names a file, so a file path
                    // returns false here.
                    isValid = (new DirectoryInfo(path)).Exists;
                }
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (NotSupportedException) { }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }

            return isValid;
        }
    }
}
