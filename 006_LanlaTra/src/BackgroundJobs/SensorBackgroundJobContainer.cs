/*
 * Keeps the current job list behind a single reference that SetJobs replaces wholesale, and
 * forwards SignalSleepingThreads to the ThreadsSignaled event that waiting processors subscribe
 * to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;

namespace LanlaTra.BackgroundJobs
{
    /// <inheritdoc />
    public class SensorBackgroundJobContainer : ISensorBackgroundJobContainer
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(SensorBackgroundJobContainer));

        public event EventHandler ThreadsSignaled;

        private IReadOnlyList<ISensorBackgroundJob> _jobs = new List<ISensorBackgroundJob>();

        public void SetJobs(IEnumerable<ISensorBackgroundJob> jobs)
        {
            // Copying into a new list keeps later changes to the caller's sequence out of the
            // container, and a reader already iterating the previous list keeps it intact.
            var currentJobs = new List<ISensorBackgroundJob>(jobs);
            _jobs = currentJobs;

            Logger.Debug(() =>
            {
                if(!currentJobs.Any())
                {
                    return $"Container now contains 0 jobs.";
                }
                return $"Container now contains {currentJobs.Count} jobs ({String.Join(", ", currentJobs.Select(x => x.JobType))}).";
            });
        }

        /// <inheritdoc />
        public IReadOnlyList<ISensorBackgroundJob> GetJobs()
        {
            return _jobs;
        }

        /// <inheritdoc />
        public void SignalSleepingThreads()
        {
            OnThreadsSignaled();
        }

        protected virtual void OnThreadsSignaled()
        {
            // With no subscribers the event is null and nothing happens.
            ThreadsSignaled?.Invoke(this, EventArgs.Empty);
        }
    }
}
