using System;

namespace Telrario.TeamServer.Http.DnsWatching
{
    /// <summary>
    /// An implementation of <see cref="IDnsWatcher"/> that performs no watching.
    /// </summary>
    public class NoopDnsWatcher : IDnsWatcher
    {
        /// <summary>
        /// Never raised; subscribing is harmless and never notifies.
        /// </summary>
        public event EventHandler Changed;

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }
}
