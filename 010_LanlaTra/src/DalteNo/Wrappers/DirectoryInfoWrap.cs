/*
 * Wraps a DirectoryInfo, passing through its names and its lazy file-system enumeration, and
 * wrapping its parent directory on demand.
 */
using System.Collections.Generic;
using System.IO;

namespace DalteNo.Wrappers
{
    public class DirectoryInfoWrap : IDirectoryInfoWrap
    {
        readonly DirectoryInfo _directoryInfo;

        public DirectoryInfoWrap(DirectoryInfo directoryInfo)
        {
            _directoryInfo = directoryInfo;
        }
        public string FullName => _directoryInfo.FullName;
        public string Name => _directoryInfo.Name;
        /// <summary>
        /// A root directory has no parent, so this yields null rather than a wrapper, and a new
        /// wrapper is built on each access.
        /// </summary>
        public IDirectoryInfoWrap Parent =>
            _directoryInfo.Parent != null
                ? new DirectoryInfoWrap(_directoryInfo.Parent)
                : null;

        /// <summary>
        /// Entries come back as raw FileSystemInfo objects, not wrappers, and the framework
        /// enumerates them lazily.
        /// </summary>
        public IEnumerable<FileSystemInfo> EnumerateFileSystemInfos()
        {
            return _directoryInfo.EnumerateFileSystemInfos();
        }

        /// <summary>
        /// The pattern is matched only against entries directly in this directory, not against
        /// those in subdirectories.
        /// </summary>
        public IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(string searchPattern)
        {
            return _directoryInfo.EnumerateFileSystemInfos(searchPattern);
        }
    }
}
