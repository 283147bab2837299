using System.IO;

namespace DalteNo.Wrappers
{
    public class DirectoryWrap : IDirectoryWrap
    {
        public IDirectoryInfoWrap GetDirectoryInfo(string path)
        {
            return new DirectoryInfoWrap(new DirectoryInfo(path));
        }

        /// <summary>
        /// Null at the filesystem root, where Directory.GetParent returns null.
        /// </summary>
        public IDirectoryInfoWrap GetParent(string path)
        {
            var parent = Directory.GetParent(path);
            return parent != null ? new DirectoryInfoWrap(parent) : null;
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }
    }
}
