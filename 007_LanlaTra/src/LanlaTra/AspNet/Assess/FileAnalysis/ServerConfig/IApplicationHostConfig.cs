using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig
{
    public interface IApplicationHostConfig
    {
        string FilePath { get; }
        Dictionary<string, string> AddedHeaders { get; }
        IConfigSection GetConfigSection(SectionName sectionName);
    }
}
