using System.Collections.Generic;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    /// <summary>
    /// The directories below an application root that file analysis looks into.
    /// </summary>
    public interface IChildDirectoryListProvider
    {
        IReadOnlyList<string> GetChildDirectories(string path);
    }
}
