using System.Collections.Generic;
using System.Threading;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    public interface IServerFileAnalysisEngine
    {
        IEnumerable<FindingSensors> FindVulnerabilities(CancellationToken cancelToken);
    }
}
