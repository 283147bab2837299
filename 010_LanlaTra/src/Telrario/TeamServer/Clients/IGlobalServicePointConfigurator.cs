using System;

namespace Telrario.TeamServer.Clients
{
    /// <summary>
    /// A type that abstracts the configuration logic for a service point manager.
    /// </summary>
    public interface IGlobalServicePointConfigurator : IDisposable
    {
        /// <summary>
        /// Changes ServicePointManager state, which every connection in the process shares.
        /// </summary>
        void Setup();
    }
}
