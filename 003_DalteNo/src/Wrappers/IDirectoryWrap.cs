/*
 * Wraps directory access. IDirectoryWrap resolves paths into IDirectoryInfoWrap objects and lists
 * files and subdirectories. IDirectoryInfoWrap exposes names, a navigable Parent and enumeration
 * of the entries it contains.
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

        /// <summary>
        /// Entries come back as plain System.IO FileSystemInfo objects, not wrapped.
        /// </summary>
        IEnumerable<FileSystemInfo> EnumerateFileSystemInfos();

        IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(string searchPattern);
    }

    public interface IDirectoryWrap
    {
		IDirectoryInfoWrap GetDirectoryInfo(string path);

		IDirectoryInfoWrap GetParent(string path);

		string[] GetFiles(string path);

        string[] GetFiles(string path, string searchPattern);

        /// <summary>
        /// SearchOption chooses between the top directory only and the whole subtree.
        /// </summary>
        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);

        string[] GetDirectories(string path);
    }
}
