using System.Collections.Generic;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    public interface IWebConfigFileProvider
    {
        List<IWebConfigFile> GetWebConfigFiles(string appPhysicalPath, List<string> appDirectories);
    }
}
