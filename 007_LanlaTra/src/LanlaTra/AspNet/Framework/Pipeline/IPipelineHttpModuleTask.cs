using LanlaTra.Model;

namespace LanlaTra.AspNet.Framework.Pipeline
{
    /// <summary>
    /// Work done with the handler ASP.NET mapped a request to.
    /// </summary>
    public interface IPipelineHttpModuleTask
    {
        void Execute(object handler, IThreadDataContainer threadDataContainer);
    }
}
