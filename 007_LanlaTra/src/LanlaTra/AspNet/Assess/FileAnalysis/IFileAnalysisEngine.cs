using System.Collections.Generic;
using System.Threading;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    /// <summary>
    /// Runs every kind of file analysis for an application and reports what it finds.
    /// </summary>
    public interface IFileAnalysisEngine
    {
        void FindVulnerabilities(string appPhysicalPath, List<string> appDirectories, CancellationToken cancelToken);
    }
}
