using System.Collections.Generic;
using System.IO;
using DalteNo.Wrappers;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Aspx
{
    /// <summary>
    /// The .aspx pages of the application root and of each of the given directories.
    /// </summary>
    public class AspxFileProvider : IAspxFileProvider
    {
        private readonly IFileWrap _fileWrap;

        public AspxFileProvider(IFileWrap fileWrap)
        {
            _fileWrap = fileWrap;
        }

        public List<IAspxFile> GetAspxFiles(string appPhysicalPath, IReadOnlyList<string> appDirectories)
        {
            var files = new List<IAspxFile>();
            var directories = new List<string> { appPhysicalPath };
            directories.AddRange(appDirectories ?? new List<string>());
            foreach (var directory in directories)
            {
                foreach (var path in _fileWrap.GetFiles(Path.Combine(appPhysicalPath, directory), "*.aspx", SearchOption.TopDirectoryOnly))
                {
                    files.Add(new AspxFile(path, path.Replace(appPhysicalPath, string.Empty), _fileWrap.ReadAllText(path)));
                }
            }

            return files;
        }
    }
}
