using System;

namespace Telrario.TeamServer.Http.DnsWatching
{
    /// <summary>
    /// Disposing is expected to stop watching.
    /// </summary>
    public interface IDnsWatcher : IDisposable
    {
        /// <summary>
        /// Starts listening/running the DNS watcher
        /// </summary>
        void Start();
        
        /// <summary>
        /// Stops listening/running the DNS watcher
        /// </summary>
        void Stop();
        
        /// <summary>
        /// DNS changed event
        /// </summary>
        event EventHandler Changed;
    }
}
