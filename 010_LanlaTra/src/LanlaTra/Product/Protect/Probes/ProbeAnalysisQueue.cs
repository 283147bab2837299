/*
 * Holds probe analysis items between producers that call Enqueue and a consumer that awaits
 * Dequeue, using a bounded channel of up to 1000 items.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Protect.Probes
{
    public class ProbeAnalysisQueue : IProbeAnalysisQueue
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProbeAnalysisQueue");

        private const int MaxInputSize = 100000;
        private const int MaxQueueSize = 1000;

        private readonly Channel<ProbeAnalysisInformation> _probeQueue;

        public ProbeAnalysisQueue()
        {
            // With DropOldest, a full channel discards its oldest item to accept the new one, so
            // writers never wait and old items are lost under load.
            _probeQueue = Channel.CreateBounded<ProbeAnalysisInformation>(
                new BoundedChannelOptions(MaxQueueSize)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                }
            );
        }

        public void Enqueue(ProbeAnalysisInformation item)
        {
            // Inputs longer than 100000 characters are dropped before they reach the channel.
            if (item.Input.Value.Length > MaxInputSize)
            {
                Logger.Trace(() =>
                    $"{nameof(Enqueue)}: Input will not be queued as it is too long (length = {item.Input.Value.Length})");
                return;
            }

            try
            {
                // Under DropOldest, TryWrite fails only once the channel's writer has been
                // completed.
                if (!_probeQueue.Writer.TryWrite(item))
                {
                    Logger.Trace(() => $"{nameof(Enqueue)}: Input could not be queued");
                }
            }
            catch (Exception e)
            {
                Logger.Trace(e, "Enqueue A handled exception occurred whilst enqueuing");
            }
        }

        public async Task<ProbeAnalysisInformation> Dequeue(CancellationToken cancellationToken)
        {
            // Waits until an item is available; cancelling the token ends the wait with an
            // exception.
            return await _probeQueue.Reader.ReadAsync(cancellationToken);
        }
    }
}
