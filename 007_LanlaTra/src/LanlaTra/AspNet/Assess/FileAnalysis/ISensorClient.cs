using DalteNo.SensorsMessages;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    /// <summary>
    /// Asks the installed agent's service for what the application's process may not read itself.
    /// </summary>
    public interface ISensorClient
    {
        ChildDirectoryList GetChildDirectories(string path);
    }
}
