using System.Collections.Generic;
using System.Threading;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    public interface IWebConfigAnalysisEngine
    {
        IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath, List<string> appDirectories, CancellationToken cancelToken);
    }
}
