using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerFile
{
    /// <summary>
    /// A check of a file the server serves; null when it passes.
    /// </summary>
    public interface IServerFileRule
    {
        string Id { get; }
        FindingSensors Analyze();
    }
}
