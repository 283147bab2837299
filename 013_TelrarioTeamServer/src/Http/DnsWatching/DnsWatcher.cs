/*
 * Polls DNS for one hostname on a long-running background task and raises Changed when its first
 * resolved address differs from the address seen at startup. Start launches WatchLoop with a token
 * from the instance's single CancellationTokenSource. Stop and Dispose cancel that token and wait
 * at most one second. The loop sleeps thirty minutes between lookups, and cancellation ends it
 * through the delay. Because the token source is created once, a stopped watcher does not resume
 * on a later Start.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Http.DnsWatching
{
    public class DnsWatcher : IDnsWatcher
    {
        #region PrivateFields

        private readonly string _hostname;
        /// <summary>
        /// This token is shared by StartNew and the loop's delay, so one Cancel ends both.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private Task _task;
        private static readonly ILogger Logger = NLogManager.CreateLogger("DnsWatcher");
        
        #endregion PrivateFields

        /// <summary>
        /// Watches a hostname for changes of its primary IP address.
        /// <see cref="DnsWatcherFactory" /> for preferred creation method.
        /// </summary>
        public DnsWatcher(string hostname)
        {
            _hostname = hostname;
        }

        #region PublicMethods

        public event EventHandler Changed;
        
        public void Start()
        {
            _task = Task.Factory.StartNew(() => WatchLoop(_tokenSource.Token), _tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Logger.Trace(() => $"Started watching for DNS changes of host '{_hostname}'.");
        }

        public void Stop()
        {
            _tokenSource.Cancel();

            // cap 1 second wait for the task to stop gracefully
            try
            {
                // If Stop runs before Start, _task is null and the resulting exception is
                // swallowed by the catch below.
                Task.WhenAny(_task, Task.Delay(1000)).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // ignored
            }
            
            Logger.Trace(() => $"Stopped watching for DNS changes of host '{_hostname}'.");
        }
        
        #endregion PublicMethods
        
        private async Task WatchLoop(CancellationToken cancellationToken)
        {
            // If this first lookup fails, existingAddress stays null. The first later successful
            // lookup then counts as a change and is logged as "<unknown>".
            TryGetPrimaryIpForHostname(_hostname, out var existingAddress);

            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancelling during this wait throws OperationCanceledException, which leaves the
                // loop without raising Changed.
                await Task.Delay(TimeSpan.FromMinutes(30), cancellationToken);
                
                Logger.Trace(() => $"Checking for DNS changes of host '{_hostname}'.");

                // Failed lookups skip the comparison entirely. Equals(object, object) compares
                // IPAddress values, not references.
                if (TryGetPrimaryIpForHostname(_hostname, out var newAddress) && !Equals(existingAddress, newAddress))
                {
                    Logger.Debug(() => $"A DNS change was detected '{existingAddress?.ToString() ?? "<unknown>"}' -> '{newAddress}'. " +
                                          "Notifying subscribers.");

                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Only the first entry of AddressList counts, so a reordering of the same addresses is
        /// reported as a change. Only SocketException is caught here; other exceptions escape and
        /// end the loop.
        /// </summary>
        private static bool TryGetPrimaryIpForHostname(string hostname, out IPAddress primaryAddress)
        {
            try
            {
                var hostInfo = Dns.GetHostEntry(hostname);
                primaryAddress = hostInfo.AddressList.FirstOrDefault();

                return primaryAddress != null;
            }
            catch (SocketException s)
            {
                Logger.Warn(s, () => $"An error occurred while watching for DNS changes for {hostname}.");
                primaryAddress = null;
                return false;
            }
        }

        private void OnChanged()
        {
            try
            {
                // Subscriber exceptions are caught and logged so one failing handler does not stop
                // the polling loop.
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => $"An error occurred notifying subscribers of DNS changes.");
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
