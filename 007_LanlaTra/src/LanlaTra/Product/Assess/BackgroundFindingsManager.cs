/*
 * Starts each injected background finding producer on the thread pool and collects what the
 * producers report into a shared concurrent queue for other code to drain. Initialize queues one
 * work item per producer, handing each the ReportFinding callback. An exception from a producer's
 * Init is logged as a warning and does not stop the other producers.
 */
namespace LanlaTra.Product.Assess
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using DalteNo.Logs;
    using DalteNo.Wrappers;
    using LanlaTra.Model.Trace;

    using NLog;

    public class BackgroundFindingsManager : IBackgroundFindingsManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("BackgroundFindingsManager");
        private readonly IThreadPoolWrap _threadPoolWrap;
        private readonly IEnumerable<IBackgroundFindingProducer> _findingProducers;
        /// <summary>
        /// Set only after every producer's work item is queued, so any later Initialize call
        /// returns at once.
        /// </summary>
        private bool _initialized;
        public ConcurrentQueue<FindingSensors> Findings { get; } = new ConcurrentQueue<FindingSensors>();

        public BackgroundFindingsManager(IThreadPoolWrap threadPoolWrap, IEnumerable<IBackgroundFindingProducer> findingProducers)
        {
            _findingProducers = findingProducers;
            _threadPoolWrap = threadPoolWrap;
        }

        public void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            foreach (var traceProducer in _findingProducers)
            {
                _threadPoolWrap.QueueUserWorkItem(() => InitWork(traceProducer));
            }

            _initialized = true;
        }

        private void InitWork(IBackgroundFindingProducer producer)
        {
            try
            {
                producer.Init(ReportFinding);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Background findings - Error initializing {producer}.");
            }
        }

        private void ReportFinding(FindingSensors finding)
        {
            // Runs on producer threads; the concurrent queue lets them enqueue while readers
            // dequeue elsewhere.
            Findings.Enqueue(finding);
        }
    }
}
