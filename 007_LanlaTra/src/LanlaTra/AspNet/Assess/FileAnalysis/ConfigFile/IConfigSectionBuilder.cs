using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    public interface IConfigSectionBuilder
    {
        IConfigSection Build(string filePath, XmlDocument xmlDoc, SectionName sectionName, ITextFileLineParser lineParser, bool isLocation);
    }
}
