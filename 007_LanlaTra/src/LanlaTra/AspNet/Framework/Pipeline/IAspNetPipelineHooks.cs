using System;
using System.Web;

namespace LanlaTra.AspNet.Framework.Pipeline
{
    /// <summary>
    /// Attaches the agent to the events of one HttpApplication instance.
    /// </summary>
    public interface IAspNetPipelineHooks : IDisposable
    {
        void HookEvents(HttpApplication httpApplication);
    }
}
