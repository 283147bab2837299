/*
 * Starts each registered background finding producer on the thread pool and collects what they
 * report into one shared concurrent queue. Initialize queues one work item per producer, and each
 * work item calls the producer's Init with a callback that enqueues findings. A producer that
 * throws during Init is logged and skipped, and the other producers are not affected.
 */
using LanlaTra.Assess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess
{
    public class BackgroundFindingsManager : IBackgroundFindingsManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(BackgroundFindingsManager));

        private readonly IThreadPoolWrap _threadPoolWrap;
        private readonly IEnumerable<IBackgroundFindingProducer> _findingProducers;
        private bool _initialized;

        public ConcurrentQueue<FindingSensors> Findings { get; } = new ConcurrentQueue<FindingSensors>();

        public BackgroundFindingsManager(IThreadPoolWrap threadPoolWrap, IEnumerable<IBackgroundFindingProducer> findingProducers)
        {
            _findingProducers = findingProducers;
            _threadPoolWrap = threadPoolWrap;
        }

        /// <summary>
        /// Once the flag is set, later calls return early, so a sequence of calls starts the
        /// producers only once per instance.
        /// </summary>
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

        /// <summary>
        /// Callback handed to every producer, which may invoke it from any thread; that is why the
        /// queue is concurrent.
        /// </summary>
        private void ReportFinding(FindingSensors finding)
        {
            Findings.Enqueue(finding);
        }
    }
}
