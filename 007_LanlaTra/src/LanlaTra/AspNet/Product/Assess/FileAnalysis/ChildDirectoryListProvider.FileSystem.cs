using System.Collections.Generic;
using System.IO;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    public partial class ChildDirectoryListProvider
    {
        /// <summary>
        /// Every directory below <paramref name="path"/>, at any depth, read from the file system.
        /// </summary>
        private IReadOnlyList<string> GetDirectoriesFromFileSystem(string path)
        {
            return _fileWrap.GetDirectories(path, "*", SearchOption.AllDirectories);
        }
    }
}
