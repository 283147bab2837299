/*
 * Every five minutes, asks the request sampling cache to remove its stale entries. The work runs
 * synchronously, so Process returns an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using LanlaTra.Model.Sampling;

namespace LanlaTra.BackgroundJobs
{
    public class RequestSamplingCacheCleanupJob : IBackgroundJob
    {
        public TimeSpan Interval { get; } = TimeSpan.FromMinutes(5);

        public string Name { get; } = nameof(RequestSamplingCacheCleanupJob);

        private readonly IRequestSamplingCache _requestSamplingCache;

        public RequestSamplingCacheCleanupJob(IRequestSamplingCache requestSamplingCache)
        {
            _requestSamplingCache = requestSamplingCache;
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // The cache decides which entries are stale. The cancellation token is not checked
            // here.
            _requestSamplingCache.CleanupStaleEntries();
            return Task.CompletedTask;
        }
    }
}
