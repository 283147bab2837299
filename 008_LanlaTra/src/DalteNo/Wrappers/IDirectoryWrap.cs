/*
 * Path-based directory operations: create, existence check, and info and parent lookups that
 * return wrappers. File and subdirectory listings come back as string arrays, with an optional
 * search pattern and SearchOption.
 */
using System.IO;

namespace DalteNo.Wrappers
{
    public interface IDirectoryWrap
    {
        void CreateDirectory(string path);

        bool Exists(string path);

        IDirectoryInfoWrap GetDirectoryInfo(string path);

        IDirectoryInfoWrap GetParent(string path);

        string[] GetFiles(string path);

        string[] GetFiles(string path, string searchPattern);

        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);

        string[] GetDirectories(string path);
    }
}
