/*
 * Does nothing: Changed is never raised, and Start, Stop and Dispose are empty.
 */
using System;

namespace Telrario.TeamServer.Http.DnsWatching
{
    public class NoopDnsWatcher : IDnsWatcher
    {
        public event EventHandler Changed;
        
        public void Start() {}
        public void Stop() {}
        public void Dispose() {}
    }
}
