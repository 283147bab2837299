using System;

namespace Telrario.TeamServer.Http.DnsWatching
{
	/// <summary>
	/// Used where the host is not a DNS name. Changed is never raised, and Start and Stop do
	/// nothing.
	/// </summary>
	public class NoopDnsWatcher : IDnsWatcher
	{
		public event EventHandler Changed;
		public void Start()
		{}

		public void Stop()
		{}

		public void Dispose()
		{}
	}
}
