using System;
using System.IO;
using System.Security.AccessControl;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Helper class for manipulate file
    /// </summary>
    public static class FileUtil
    {
        /// <summary>
        /// Validate the file path
        /// - Not UNC
        /// - Is a full path
        /// - File exists
        /// </summary>
        /// <param name="path">The file path need validate</param>
        /// <returns>The valid result</returns>
        public static bool IsFullFilePathValidAndExist(string path)
        {
            if (path == null || String.IsNullOrEmpty(path))
            { return false; }
            // A leading double backslash marks a network share path, which is refused before any
            // file system call.
            if (path.StartsWith(@"\\"))
            { return false; }
            var result = false;
            try
            {
                // Relative paths are refused, so the result never depends on the current working
                // directory.
                if (Path.IsPathRooted(path))
                {
                    // Exists is false for a directory, for a missing file, and when the caller
                    // lacks permission to see the file.
                    result = new FileInfo(path).Exists;
                }
            }
            catch (ArgumentException)
            {

            }
            catch (PathTooLongException)
            {

            }
            catch (NotSupportedException)
            {

            }
            catch (System.Security.SecurityException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }
            // Every caught exception leaves result false, so invalid input reports "not valid"
            // instead of throwing.
            return result;
        }

        /// <summary>
        /// Validate the directory path
        /// - Not UNC
        /// - Is a full path
        /// - Directory exists
        /// </summary>
        /// <param name="path">The file path need validate</param>
        /// <returns>The valid result</returns>
        public static bool IsDirectoryValid(string path)
        {
            if (String.IsNullOrEmpty(path))
            { return false; }
            // A forward-slash share path such as //server/share is not caught by this check.
            if (path.StartsWith(@"\\"))
            { return false; }
            var result = false;
            try
            {
                if (Path.IsPathRooted(path))
                {
                    // Exists is false when the path names a file rather than a directory.
                    result = new DirectoryInfo(path).Exists;
                }
            }
            catch (ArgumentException)
            {

            }
            catch (PathTooLongException)
            {

            }
            catch (NotSupportedException)
            {

            }
            catch (System.Security.SecurityException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }
            return result;
        }

    }
}
