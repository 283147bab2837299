using System;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Http.DnsWatching
{
    /// <summary>
    /// Picks a real watcher only for DNS names; IP literals and other host forms get a watcher that
    /// never fires.
    /// </summary>
    public class DnsWatcherFactory
    {
        private static readonly ILogger FactoryLogger = NLogManager.CreateLogger(nameof(DnsWatcherFactory));

        public IDnsWatcher CreateFor(Uri uri)
        {
            var hostname = uri.DnsSafeHost;

            if (Uri.CheckHostName(uri.DnsSafeHost) != UriHostNameType.Dns)
            {
                FactoryLogger.Trace(() => $"Hostname '{hostname}' does not appear to be a valid DNS style hostname, no watching will occur.");
                return new NoopDnsWatcher();
            }

            return new DnsWatcher(hostname);
        }
    }
}
