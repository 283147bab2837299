using LanlaTra.AspNet.Model.Http;

namespace LanlaTra.AspNet.Framework
{
    /// <summary>
    /// Decides once per request whether the agent analyses it.
    /// </summary>
    public interface IRequestAnalysisDecider
    {
        bool Decide(RequestWrapper request);
    }
}
