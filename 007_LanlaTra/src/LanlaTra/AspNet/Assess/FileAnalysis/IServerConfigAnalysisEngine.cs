using System.Collections.Generic;
using System.Threading;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    public interface IServerConfigAnalysisEngine
    {
        IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath, CancellationToken cancelToken);
    }
}
