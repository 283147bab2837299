using System;
using System.Collections.Concurrent;
using System.Threading;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Protect.Probes
{
    public class ProbeAnalysisQueue : IProbeAnalysisQueue
    {
        private readonly BlockingCollection<ProbeAnalysisInformation> _probeQueue = new BlockingCollection<ProbeAnalysisInformation>(MaxQueueSize);

        private const int MaxInputSize = 100000;
        private const int MaxQueueSize = 1000;
        private const int MaxEnqueueAttempts = 10;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProbeAnalysisQueue));

        /// <summary>
        /// Enqueues the specified item.
        /// </summary>
        /// <param name="item">The item to be enqueued.</param>
        /// <remarks>Items are dropped if needed to ensure enqueue success</remarks>
        public void Enqueue(ProbeAnalysisInformation item)
        {
            if (item.Input.Value.Length > MaxInputSize)
            {
                Logger.Trace(() => $"{nameof(ProbeAnalysisQueue)}.{nameof(Enqueue)}: Input will not be queued as it is too long (length = {item.Input.Value.Length}");
                return;
            }

            try
            {
                var tryDrop = true;
                var itemsDropped = 0;
                bool successfullyAdded;
                do
                {
                    successfullyAdded = _probeQueue.TryAdd(item);

                    if (!successfullyAdded)
                    {
                        tryDrop = _probeQueue.TryTake(out _);
                        if (tryDrop)
                        {
                            itemsDropped++;
                        }
                    }
                } while (!successfullyAdded && tryDrop && itemsDropped <= MaxEnqueueAttempts);

                if (itemsDropped > 0)
                {
                    Logger.Trace(() => $"{nameof(ProbeAnalysisQueue)}.{nameof(Enqueue)}: Dropped {itemsDropped} items from the queue, current size = {_probeQueue.Count}");
                }

                if (!tryDrop)
                {
                    Logger.Trace(() => $"{nameof(ProbeAnalysisQueue)}.{nameof(Enqueue)}: Unable to Enqueue {item.Input.Type} {item.Input.Name} for RuleId:{item.Rule.Id} after {itemsDropped} attempts");
                }
            }
            catch(InvalidOperationException ex)
            {
                Logger.Trace(ex, $"{nameof(ProbeAnalysisQueue)}.{nameof(Enqueue)} A handled exception occurred whilst enqueuing");
            }
        }

        /// <summary>
        /// Dequeues the specified item.  If the queue is empty, the Dequeue method blocks until an item is available.
        /// </summary>
        /// <param name="cancellationToken">Use the cancellation token to cancel the dequeuing operation when necessary.</param>
        /// <returns>Returns the item that was dequed</returns>
        public ProbeAnalysisInformation Dequeue(CancellationToken cancellationToken)
        {
            return _probeQueue.Take(cancellationToken);
        }
    }
}
