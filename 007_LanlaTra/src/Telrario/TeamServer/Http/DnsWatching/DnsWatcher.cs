using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Http.DnsWatching
{
	/// <summary>
	/// Polls the host's first resolved address on a long-running task and raises Changed when it
	/// differs from the address read at start.
	/// </summary>
	public class DnsWatcher : IDnsWatcher
	{
		private readonly string _hostname;
		private Task _task;
		private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

		private static readonly ILogger Logger = NLogManager.CreateLogger("DnsWatcher");

		public event EventHandler Changed;

		public DnsWatcher(string hostname)
		{
			_hostname = hostname;
		}

		public void Start()
		{
			// LongRunning gives the loop its own thread, because it runs until stopped and calls
			// the blocking Dns.GetHostEntry.
			_task = Task.Factory.StartNew(() => WatchLoop(_tokenSource.Token), _tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			Logger.Trace(() => $"Started watching for DNS changes of host '{_hostname}'.");
		}

		public void Stop()
		{
			_tokenSource.Cancel();

			try
			{
				// Waits at most one second for the loop to end. A lookup already in progress is
				// not interrupted.
				Task.WhenAny(_task, Task.Delay(1000)).GetAwaiter().GetResult();
			}
			catch (Exception)
			{
				// ignored, this task is cancelling immediately and we
				// don't care what happens.
			}

			Logger.Trace(() => $"Stopped watching for DNS changes of host '{_hostname}'.");
		}

		private async Task WatchLoop(CancellationToken cancellationToken)
		{
			// If the first lookup fails, the baseline is null, so the first successful lookup
			// counts as a change.
			if (!TryGetPrimaryIpForHostname(_hostname, out var existingAddress))
			{
				existingAddress = null;
			}

			while (!cancellationToken.IsCancellationRequested)
			{
				// Cancellation ends this delay with an exception, so the task ends cancelled
				// rather than by leaving the loop.
				await Task.Delay(TimeSpan.FromMinutes(30), cancellationToken);

				Logger.Trace(() => $"Checking for DNS changes of host '{_hostname}'.");

				// A failed lookup is skipped and never raises Changed.
				if (TryGetPrimaryIpForHostname(_hostname, out var newAddress))
				{
					if (!Equals(existingAddress, newAddress))
					{
						Logger.Debug(() => $"A DNS change was detected '{existingAddress?.ToString() ?? "<unknown>"}' -> '{newAddress}'. " +
						                   $"Notifying subscribers.");

						OnChanged();
					}
				}
			}
		}

		private static bool TryGetPrimaryIpForHostname(string hostname, out IPAddress primaryAddress)
		{
			try
			{
				var result = Dns.GetHostEntry(hostname);
				primaryAddress = result.AddressList.FirstOrDefault();
				return primaryAddress != null;
			}
			catch (SocketException e)
			{
				Logger.Warn(e, () => $"An error occurred while watching for DNS changes for {hostname}.");
				primaryAddress = null;
				return false;
			}
		}

		private void OnChanged()
		{
			try
			{
				// Subscriber exceptions are logged and swallowed so they cannot end the watch
				// loop.
				Changed?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception e)
			{
				Logger.Warn(e, () => "An error occurred notifying subscribers of DNS changes.");
			}
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
