using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    /// <summary>
    /// A check of one web.config (or one of its location elements); null or an empty list when it passes.
    /// </summary>
    public interface IConfigFileRule
    {
        string Id { get; }
        bool AppliesToLocations { get; }
        List<FindingSensors> Evaluate(IWebConfigFile webConfig);
    }
}
