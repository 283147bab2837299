using System.Collections.Generic;
using System.Threading;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    public interface IAspxAnalysisEngine
    {
        IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath, IReadOnlyList<string> appDirectories, CancellationToken cancelToken);
    }
}
