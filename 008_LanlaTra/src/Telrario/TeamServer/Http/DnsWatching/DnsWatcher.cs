using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Http.DnsWatching
{
    /// <summary>
    /// Watches a provide DNS hostname looking for changes. If a change occurs a <see cref="Changed"/>
    /// event will be triggered.
    /// </summary>
    public class DnsWatcher : IDnsWatcher
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DnsWatcher));

        private readonly string _hostname;
        /// <summary>
        /// One source per watcher, so cancellation after Stop or Dispose ends the loop for good; it
        /// is never disposed or reset.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        private Task _task;

        public event EventHandler Changed;

        public DnsWatcher(string hostname)
        {
            _hostname = hostname;
        }

        /// <summary>
        /// Starts the watcher <see cref="WatchLoop"/> running on another task.
        /// </summary>
        public void Start()
        {
            _task = Task.Factory.StartNew(
                () => WatchLoop(_tokenSource.Token),
                _tokenSource.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

            Logger.Trace(() => $"Started watching for DNS changes of host '{_hostname}'.");
        }

        /// <summary>
        /// Stops the watcher and awaits the watching task for up to 1 seconds.
        /// </summary>
        public void Stop()
        {
            // Cancelling also wakes the loop out of its thirty minute delay, so it ends without
            // waiting out the interval.
            _tokenSource.Cancel();

            try
            {
                // Waits at most one second; a lookup still blocking past that is left running, and
                // the cancellation fault from the delay is swallowed here.
                Task.WhenAny(_task, Task.Delay(1000)).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }

            Logger.Trace(() => $"Stopped watching for DNS changes of host '{_hostname}'.");
        }

        /// <summary>
        /// Periodically wakes up and checks the hostname to see if the resolved IP address is
        /// different then the previous value.
        /// </summary>
        /// <param name="cancellationToken">Token to watch for request to stop watching.</param>
        /// <returns>Awaitable again until the stop is requested.</returns>
        private async Task WatchLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                Logger.Trace(() => $"Checking for DNS changes of host '{_hostname}'.");

                IPAddress existingAddress;
                // A failed lookup becomes a null baseline, so the next successful lookup counts as
                // a change.
                if (!TryGetPrimaryIpForHostname(_hostname, out existingAddress))
                {
                    existingAddress = null;
                }

                // Each pass compares two lookups taken thirty minutes apart, resolving twice per
                // cycle; a change that reverts inside one interval is never seen.
                await Task.Delay(TimeSpan.FromMinutes(30), cancellationToken);

                IPAddress newAddress; 
                // A failed second lookup never signals a change, so an outage alone does not
                // notify subscribers.
                if (TryGetPrimaryIpForHostname(_hostname, out newAddress) &&
                    !Equals(existingAddress, newAddress))
                {
                    Logger.Debug(() => $"A DNS change was detected '{existingAddress?.ToString() ?? "<unknown>"}' -> " +
                                       $"'{newAddress}'. Notifying subscribers.");

                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Attempts to resolve <paramref name="hostname"/> and pull out the primary IP for
        /// the host.
        /// </summary>
        /// <param name="hostname">The hostname of the resolve.</param>
        /// <param name="primaryAddress">The resolved IP address if resolved.</param>
        /// <returns>True if the IP address could be resolved; otherwise false.</returns>
        private static bool TryGetPrimaryIpForHostname(string hostname, out IPAddress primaryAddress)
        {
            try
            {
                var hostEntry = Dns.GetHostEntry(hostname);
                // Only the first address is compared, so a reordered address list with the same
                // members still reads as a change.
                primaryAddress = hostEntry.AddressList.FirstOrDefault();
                return primaryAddress != null;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Only socket errors are caught; any other exception faults the watch task and
                // stops watching.
                Logger.Warn(ex, () => $"An error occurred while watching for DNS changes for {hostname}.");

                primaryAddress = null;
                return false;
            }
        }

        /// <summary>
        /// Notifies all subscribers of the change.
        /// </summary>
        private void OnChanged()
        {
            try
            {
                // Copying the delegate first keeps a subscriber removed on another thread from
                // causing a null call.
                var handler = Changed;
                if (handler == null)
                {
                    return;
                }

                handler(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A throwing subscriber is logged, not rethrown, so the watch loop keeps running.
                Logger.Warn(ex, () => "An error occurred notifying subscribers of DNS changes.");
            }
        }

        #region IDispose

        public void Dispose()
        {
            Stop();
        }

        #endregion
    }
}
