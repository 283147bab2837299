using System.Collections.Generic;
using System.IO;
using DalteNo.Wrappers;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    /// <summary>
    /// The web.config of the application root and of each of the given directories that has one.
    /// </summary>
    public class WebConfigFileProvider : IWebConfigFileProvider
    {
        private const string WebConfigName = "web.config";
        private readonly IFileWrap _fileWrap;
        private readonly IConfigSectionBuilder _configSectionBuilder;

        public WebConfigFileProvider(IFileWrap fileWrap, IConfigSectionBuilder configSectionBuilder)
        {
            _fileWrap = fileWrap;
            _configSectionBuilder = configSectionBuilder;
        }

        public List<IWebConfigFile> GetWebConfigFiles(string appPhysicalPath, List<string> appDirectories)
        {
            var files = new List<IWebConfigFile>();
            AddIfExists(files, appPhysicalPath, appPhysicalPath, ConfigFileType.Application);
            foreach (var directory in appDirectories ?? new List<string>())
            {
                AddIfExists(files, Path.Combine(appPhysicalPath, directory), appPhysicalPath, ConfigFileType.Directory);
            }

            return files;
        }

        private void AddIfExists(List<IWebConfigFile> files, string directory, string appPhysicalPath, ConfigFileType fileType)
        {
            var filePath = Path.Combine(directory, WebConfigName);
            if (!_fileWrap.Exists(filePath))
            {
                return;
            }

            var file = new WebConfigFile(_fileWrap, filePath, appPhysicalPath, fileType, _configSectionBuilder);
            if (file.IsValid)
            {
                files.Add(file);
            }
        }
    }
}
