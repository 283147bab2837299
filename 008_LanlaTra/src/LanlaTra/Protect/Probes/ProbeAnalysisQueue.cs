/*
 * Keeps a bounded queue of probe-analysis jobs between request handling and the background
 * consumer. Enqueue never waits for space. Inputs over 100000 characters are skipped, and when the
 * queue is full the oldest jobs are discarded to make room. Dequeue blocks the consumer until a
 * job arrives or the token is cancelled.
 */
using DalteNo.Logs;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace LanlaTra.Protect.Probes
{
    public class ProbeAnalysisQueue : IProbeAnalysisQueue
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ProbeAnalysisQueue));
        private readonly BlockingCollection<ProbeAnalysisInformation> _probeQueue = new BlockingCollection<ProbeAnalysisInformation>(MaxQueueSize);
        private const int MaxInputSize = 100000;
        private const int MaxQueueSize = 1000;
        private const int MaxEnqueueAttempts = 10;

        public void Enqueue(ProbeAnalysisInformation item)
        {
            if (item.Input.Value.Length > MaxInputSize)
            {
                Logger.Trace(() => $"{nameof(Enqueue)}: Input will not be queued as it is too long (length = {item.Input.Value.Length}");
                return;
            }
            bool added = false;
            bool taken = false;

            try
            {
                int itemsDropped = 0;
                // This starts true so the first pass enters the loop. It turns false only when
                // TryTake finds the queue empty.
                taken = true;
                do
                {
                    added = _probeQueue.TryAdd(item);
                    if (!added)
                    {
                        // When the queue is full, the oldest item is removed, since the default
                        // backing store is first-in first-out, and the add is retried. Because the
                        // loop checks itemsDropped <= 10, up to 11 items can be dropped if other
                        // producers keep refilling the queue.
                        taken = _probeQueue.TryTake(out _);
                        if (taken)
                        {
                            itemsDropped++;
                        }
                    }
                } while (!added && taken && itemsDropped <= MaxEnqueueAttempts);

                if (itemsDropped > 0)
                {
                    Logger.Trace(() => $"{nameof(Enqueue)}: Dropped {itemsDropped} items from the queue, current size = {_probeQueue.Count}");

                }

                // This is reached only when the queue was full on TryAdd but empty on TryTake, as
                // concurrent takers can empty it in between.
                if (!taken)
                {
                    Logger.Trace(() => $"{nameof(Enqueue)}: Unable to Enqueue {item.Input.Type} {item.Input.Name} for RuleId:{item.Rule.Id} after {itemsDropped} attempts");
                }
            }
            catch (InvalidOperationException ex)
            {
                // Ignore this error as it is handled
                Logger.Trace(ex, $"{nameof(Enqueue)} A handled exception occurred whilst enqueuing");
            }
        }

        public ProbeAnalysisInformation Dequeue(CancellationToken cancellationToken)
        {
            return _probeQueue.Take(cancellationToken);
        }
    }
}
