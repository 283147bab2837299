/*
 * Runs as a background job that asks the injected request sampling cache to drop its stale
 * entries. The work is synchronous, so Process returns an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanlaTra.Model.Sampling;
using DalteNo.Processing;

namespace LanlaTra.BackgroundJobs
{
    public class RequestSamplingCacheCleanupJob : IBackgroundJob
    {
        // Fields
        private readonly IRequestSamplingCache _requestSamplingCache;

        // Interface naming property
        public string Name { get; } = "RequestSamplingCacheCleanupJob";
        /// <summary>
        /// The job reports a five-minute Interval to whatever schedules it.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromMinutes(5);

        // Constructor
        public RequestSamplingCacheCleanupJob(IRequestSamplingCache requestSamplingCache)
        {
            _requestSamplingCache = requestSamplingCache;
        }

        // Remove stale sampling cache entries; intended for periodic execution
        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // Which entries count as stale is decided by the cache; the token and job context are
            // not used.
            _requestSamplingCache.CleanupStaleEntries();
            return Task.CompletedTask;
        }
    }
}
