/*
 * Every 10 seconds, while assess.enable is on, drains the shared background findings queue and
 * hands the whole batch to the vulnerability reporter in one call. The enabled flag is read at
 * construction and refreshed through the configuration's change event, which Dispose unsubscribes
 * from. Every path returns an already completed task, because the work is done synchronously.
 */
using LanlaTra.Assess;
using System;
using System.Collections.Generic;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Processing;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess
{
    // background job to send legacy/background findings (i.e. those not attached to an http transaction) to TS
    public class SendBackgroundFindingsJob : IBackgroundJob 
    {
        private readonly IConfiguration _config;
        private readonly IBackgroundFindingsManager _backgroundFindingsManager;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        /// <summary>
        /// Cached copy of assess.enable, refreshed by OnConfigChanged so that Process does not
        /// query configuration on each run.
        /// </summary>
        private bool _enabled;

        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);

        public string Name { get; } = "SendBackgroundFindingsJob";

        public SendBackgroundFindingsJob(IConfiguration config, IBackgroundFindingsManager backgroundFindingsManager, IVulnerabilityReporter vulnerabilityReporter)
        {
            _config = config;
            _enabled = _config.GetBoolValue("assess.enable");
            _backgroundFindingsManager = backgroundFindingsManager;
            _vulnerabilityReporter = vulnerabilityReporter;
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable"))
            {
                _enabled = _config.GetBoolValue("assess.enable");
            }
        }

        public System.Threading.Tasks.Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            int count = _backgroundFindingsManager.Findings.Count;
            // An empty queue exits early, so no list is built and the reporter is not called.
            if (count == 0)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            var findings = new List<FindingSensors>();
            // Dequeues until TryDequeue fails, so findings enqueued while the loop runs are also
            // included in this batch.
            while (_backgroundFindingsManager.Findings.TryDequeue(out FindingSensors finding))
            {
                findings.Add(finding);
            }

            // The reporter is called synchronously, before the already completed task is returned.
            _vulnerabilityReporter.SendFindingsWithoutRequest(findings);

            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
