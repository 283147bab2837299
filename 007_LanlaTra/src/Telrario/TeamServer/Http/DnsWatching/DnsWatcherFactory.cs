using System;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Http.DnsWatching
{
	public class DnsWatcherFactory
	{
		public IDnsWatcher CreateFor(Uri uri)
		{
			var hostname = uri.DnsSafeHost;

			// Only DNS names can change address. IP literals and other host types get a watcher
			// that never fires.
			if (Uri.CheckHostName(uri.DnsSafeHost) == UriHostNameType.Dns)
			{
				return new DnsWatcher(hostname);
			}

			FactoryLogger.Trace(() => $"Hostname '{hostname}' does not appear to be a valid DNS style hostname, no watching will occur.");
			return new NoopDnsWatcher();
		}

		private static readonly ILogger FactoryLogger = NLogManager.CreateLogger("DnsWatcherFactory");
	}
}
