/*
 * Runs as a recurring background job that asks the request sampling cache to drop its stale
 * entries. The cache decides which entries are stale.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using LanlaTra.Assess.ResponseAnalysis;
using LanlaTra.Model.Sampling;

namespace LanlaTra.BackgroundJobs
{
	/// <summary>
	/// Background job that cleans out stale entries in the request sampling cache.
	/// </summary>
	public class RequestSamplingCacheCleanupJob : IBackgroundJob
	{
		private readonly IRequestSamplingCache _requestSamplingCache;

		/// <summary>
		/// The job runner uses this as the fixed period between runs.
		/// </summary>
		public TimeSpan Interval { get; } = TimeSpan.FromMinutes(5);
		public string Name { get; } = "RequestSamplingCacheCleanupJob";

		public RequestSamplingCacheCleanupJob(IRequestSamplingCache requestSamplingCache)
		{
			_requestSamplingCache = requestSamplingCache;
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			_requestSamplingCache.CleanupStaleEntries();
			// The cleanup runs synchronously and the cancellation token is not checked, so the
			// returned task is already complete.
			return Task.CompletedTask;
		}
	}
}
