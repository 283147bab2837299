/*
 * Directory info wrapper with full and short names, a wrapped parent for walking upward, and
 * enumeration of child entries, optionally filtered by a search pattern.
 */
using System.Collections.Generic;
using System.IO;

namespace DalteNo.Wrappers
{
    public interface IDirectoryInfoWrap
    {
        string FullName { get; }

        string Name { get; }

        IDirectoryInfoWrap Parent { get; }

        IEnumerable<FileSystemInfo> EnumerateFileSystemInfos();
        IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(string searchPattern);
    }
}
