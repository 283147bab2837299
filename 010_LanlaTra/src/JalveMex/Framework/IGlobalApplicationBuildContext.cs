using System;
using System.Collections.Generic;

namespace JalveMex.Framework
{
    /// <summary>
    /// Holds every build context found in the process and raises ApplicationStarted for each.
    /// </summary>
    public interface IGlobalApplicationBuildContext
    {
        /// <summary>
        /// Callback when an existing <see cref="IApplicationBuildContext"/> application has started on first request and enters request handling pipeline.
        /// Only used by <see cref="Microsoft.AspNetCore.Builder.IApplicationBuilder"/> based hosts:
        ///     ASP.NET Core: "telrario-agent.Startup"
        ///     ASP.NET: "telrario-agent.HttpApplication"
        /// </summary>
        event EventHandler<ApplicationContextEventArgs> ApplicationStarted;
        
        /// <summary>
        /// Get collection of all discovered build contexts
        /// </summary>
        IReadOnlyCollection<IApplicationBuildContext> GetBuildContexts();

        /// <summary>
        /// Callback when an existing <see cref="IApplicationBuildContext"/> application has started on first request and enters request handling pipeline.
        /// Only used by <see cref="Microsoft.AspNetCore.Builder.IApplicationBuilder"/> based hosts:
        ///     ASP.NET Core: "telrario-agent.Startup"
        ///     ASP.NET: "telrario-agent.HttpApplication"
        /// </summary>
        void OnApplicationStarted(IApplicationBuildContext buildContext);
    }
}
