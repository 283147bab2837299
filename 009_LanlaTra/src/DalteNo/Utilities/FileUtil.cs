using System;
using System.IO;
using DalteNo.Logs;

namespace DalteNo.Utilities
{
    public static class FileUtil
    {
        /// <summary>
        /// Returns true only for a rooted local path to an existing file. Null, empty, relative and
        /// UNC paths all give false.
        /// </summary>
        public static bool IsFullFilePathValidAndExist(string path)
        {
            if (string.IsNullOrEmpty(path))  return false;
            // UNC paths starting with two backslashes are refused before any file system call is
            // made.
            if (path.StartsWith("\\\\")) return false; // This prevented path lookups on the network, it's not necessary and may cause a performance drop

            bool isValid = false;

            // Malformed, too-long, unsupported or forbidden paths are reported as false instead of
            // throwing.
            try
            {
                if (Path.IsPathRooted(path))
                    isValid = new FileInfo(path).Exists;
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (NotSupportedException) { }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }

            return isValid;
        }
        /// <summary>
        /// Works like IsFullFilePathValidAndExist, but checks for a directory, so a file path gives
        /// false.
        /// </summary>
        public static bool IsDirectoryValid(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.StartsWith("\\\\")) return false; // This prevented path lookups on the network, it's not necessary and may cause a performance drop

            bool isValid = false;

            try
            {
                if (Path.IsPathRooted(path))
                    isValid = new DirectoryInfo(path).Exists;
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (NotSupportedException) { }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }

            return isValid;
        }

    }
}
