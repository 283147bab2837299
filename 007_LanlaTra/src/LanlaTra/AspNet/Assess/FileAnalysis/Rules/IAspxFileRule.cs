using LanlaTra.AspNet.Assess.FileAnalysis.Aspx;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules
{
    /// <summary>
    /// A check of one .aspx page; null when it passes.
    /// </summary>
    public interface IAspxFileRule
    {
        string Id { get; }
        FindingSensors Evaluate(IAspxFile aspxFile);
    }
}
