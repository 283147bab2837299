using System.Collections.Generic;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    public interface IWebConfigFile
    {
        string FilePath { get; }
        ConfigFileType FileType { get; }
        bool IsValid { get; }
        string LocationPath { get; }
        List<IWebConfigFile> Locations { get; }
        string RelativePath { get; }
        IConfigSection GetConfigSection(SectionName sectionName);
    }
}
