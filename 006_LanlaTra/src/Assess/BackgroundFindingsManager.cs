/*
 * Collects findings reported by background producers into one shared concurrent queue, which
 * SendBackgroundFindingsJob drains. Initialize gives each producer its own thread-pool work item.
 * On that work item the producer is initialized with ReportFinding as its callback, and it can
 * push findings through that callback at any later time. If one producer fails to initialize, the
 * error is logged and the other producers are not affected.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess
{
    public class BackgroundFindingsManager
    {
        /// <summary>
        /// Producer threads enqueue here while SendBackgroundFindingsJob dequeues on the background
        /// thread, so a concurrent queue is used.
        /// </summary>
        public ConcurrentQueue<FindingSensors> Findings { get; } = new ConcurrentQueue<FindingSensors>();
        private readonly IThreadPool _threadPool;
        private readonly IEnumerable<IBackgroundFindingProducer> _findingProducers;
        private bool _initialized;

        public BackgroundFindingsManager(IThreadPool threadPool, IEnumerable<IBackgroundFindingProducer> findingProducers)
        {
            _findingProducers = findingProducers;
            _threadPool = threadPool;
        }

        public void Initialize()
        {
            // initialized says so.
            if (_initialized)
            {
                return;
            }
            // for every trace producer, start them on a thread that initializes and then waits
            foreach (var traceProducer in _findingProducers)
            {
                // The loop only queues the work; it does not wait for any producer's Init to run
                // or finish.
                _threadPool.QueueUserWorkItem(() =>
                {
                    InitWork(traceProducer);
                });
            }

            // This flag is set only after every producer has been queued, so later calls return
            // early and no producer is started twice.
            _initialized = true;
        }

        private void InitWork(IBackgroundFindingProducer producer)
        {
            try
            {
                // ReportFinding may be called from any producer thread, so it only enqueues and
                // shares no other state.
                producer.Init(ReportFinding);
            }
            catch (System.Exception ex)
            {
                Logging.LogWarning(() => $"Background findings - Error initializing {producer}. Error: {ex}");
            }
        }

        private void ReportFinding(FindingSensors finding)
        {
            Findings.Enqueue(finding);
        }
    }
}
