/*
 * Background job with a five-minute Interval that asks the shared sampling cache to prune stale
 * entries on each run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;

namespace LanlaTra.Model.Sampling
{
    public class RequestSamplingCacheCleanupJob : IBackgroundJob
    {
        private readonly IRequestSamplingCache _requestSamplingCache;
        public TimeSpan Interval { get; } = TimeSpan.FromMinutes(5.0);
        public string Name { get; } = nameof(RequestSamplingCacheCleanupJob);
        
        public RequestSamplingCacheCleanupJob(IRequestSamplingCache requestSamplingCache)
        {
            _requestSamplingCache = requestSamplingCache;
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // Cleanup runs synchronously on the calling thread, ignores the cancellation token and
            // returns an already completed task.
            _requestSamplingCache.CleanupStaleEntries();
            return Task.CompletedTask;
        }
    }
}
