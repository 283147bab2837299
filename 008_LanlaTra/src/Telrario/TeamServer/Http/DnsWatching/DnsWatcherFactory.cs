using System;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Http.DnsWatching
{
    /// <summary>
    /// A watcher builder that builds a <see cref="IDnsWatcher"/> based off of the contents
    /// of a URI. If the URI contents do not represent something that is resolvable using
    /// a DNS lookup then <see cref="NoopDnsWatcher"/> is returned.
    /// </summary>
    public class DnsWatcherFactory
    {
        private static readonly ILogger FactoryLogger = NLogManager.CreateLogger(nameof(DnsWatcherFactory));

        /// <summary>
        /// Creates a <see cref="DnsWatcher"/> or <see cref="NoopDnsWatcher"/> given the provided <paramref name="uri"/>.
        /// </summary>
        /// <param name="uri">The source uri to pull the hostname from.</param>
        /// <returns>The watcher for the provided URI.</returns>
        public IDnsWatcher CreateFor(Uri uri)
        {
            // DnsSafeHost strips the brackets from IPv6 literals, so CheckHostName sees a bare
            // address.
            var hostname = uri.DnsSafeHost;

            // IP literals and unknown host types are never watched because their address cannot
            // change through DNS.
            if (Uri.CheckHostName(hostname) == UriHostNameType.Dns)
            {
                return new DnsWatcher(hostname);
            }

            FactoryLogger.Trace(() => $"Hostname '{hostname}' does not appear to be a valid DNS style hostname, no watching will occur.");
            // Callers get a watcher in every case and can call Start and Stop without checking the
            // URI.
            return new NoopDnsWatcher();
        }
    }
}
