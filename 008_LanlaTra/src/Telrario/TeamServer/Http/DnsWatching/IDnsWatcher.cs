using System;

namespace Telrario.TeamServer.Http.DnsWatching
{
    public interface IDnsWatcher: IDisposable
    {
        void Start();
        void Stop();
        event EventHandler Changed;
    }
}
