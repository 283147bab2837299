/*
 * Starts background finding producers and collects what they report. Initialize queues one
 * thread-pool work item per producer, and each item calls the producer's Init with ReportFinding
 * as its callback. Producers then push findings into the Findings queue, which other code drains.
 * Later Initialize calls do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess
{
    public class BackgroundFindingsManager : IBackgroundFindingsManager
    {
        private readonly IThreadPoolWrap _threadPoolWrap;
        private readonly IEnumerable<IBackgroundFindingProducer> _findingProducers;
        public ConcurrentQueue<FindingSensors> Findings { get; } = new ConcurrentQueue<FindingSensors>();
        private bool _initialized;

        public BackgroundFindingsManager(IThreadPoolWrap threadPoolWrap, IEnumerable<IBackgroundFindingProducer> findingProducers)
        {
            _findingProducers = findingProducers;
            _threadPoolWrap = threadPoolWrap;
        }

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("BackgroundFindingsManager");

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
            // An exception from one producer's Init is logged as a warning and swallowed, so it
            // neither reaches the thread pool nor stops the other producers.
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
            // ConcurrentQueue lets producers on any thread enqueue while a reader dequeues.
            Findings.Enqueue(finding);
        }
    }
}
