using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Telemetry.Data;
using DalteNo.Utilities;
using DalteNo.Utilities.Caching;
using DalteNo.Telemetry.Models;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Services.Exceptions
{
    /// <summary>
    /// Collects exceptions and serves them in a batch.
    /// </summary>
    public class ExceptionsCollector : IExceptionsCollector
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ExceptionsCollector");

        private readonly Sha256Hasher _hasher;
        private readonly ITaskWrap _taskWrap;
        private bool _disabled;

        /// <summary>
        /// SemaphoreSlim allows us to control async access to the cache.
        /// </summary>
        /// <remarks>
        /// Initialize set value to 1 means that it will support 1 thread at a time.
        /// </remarks>
        private readonly SemaphoreSlim _accessLock = new(1, 1);

        /// <summary>
        /// Async Event allows us to await until there is data available.
        /// </summary>
        private readonly AsyncAutoResetEvent _moreDataEvent = new();

        /// <summary>
        /// Least Frequently Used Cache stores a limited number of recently thrown Exceptions.
        /// </summary>
        /// <remarks>
        /// The cache size of 128 was chosen because it seemed like a reasonable amount.
        /// </remarks>
        private readonly LfuCache<CacheKey, ExceptionReportWithOccurrences> _reportCache = new(128);

        public ExceptionsCollector(Sha256Hasher hasher, ITaskWrap taskWrap)
        {
            _hasher = hasher;
            _taskWrap = taskWrap;
        }

        public async Task Queue(ExceptionReport report, CancellationToken cancellationToken = default)
        {
            // Once disabled, reports are ignored for good, since nothing shown clears the flag.
            if (_disabled)
            {
                return;
            }

            // The key is the hash of the full exception text, so two errors group together only
            // when message, type and stack trace all match.
            var cacheKey = GenerateCacheKey(report.Exception);
            await _accessLock.WaitAsync(cancellationToken);
            try
            {
                if (!_reportCache.Contains(cacheKey))
                {
                    Logger.Trace($"Caching exception under key '{cacheKey}'.");
                    var reportWithOccurrences = new ExceptionReportWithOccurrences(report);

                    _reportCache.Add(cacheKey, reportWithOccurrences);
                }
                else
                {
                    Logger.Trace($"Exception for key '{cacheKey}' already exists, marking as duplicate.");
                    // Only the occurrence count of the first report kept for this key changes; the
                    // newer report is discarded.
                    var existingReportForKey = _reportCache.Get(cacheKey);
                    existingReportForKey.IncrementOccurrences();
                }
            }
            finally
            {
                _accessLock.Release();
            }
            // The event is set after the lock is released, so a waiting GetBatch never blocks on a
            // lock still held by Queue.
            _moreDataEvent.Set();
        }

        public async Task<IReadOnlyCollection<ExceptionReportWithOccurrences>> GetBatch(CancellationToken cancellationToken = default)
        {
            await _moreDataEvent.WaitAsync(cancellationToken);

            // Give some time to allow more errors to pile up for more occurrences.
            Logger.Debug("Got a signal of exceptions, buffering for 30 seconds to capture more context.");
            // Queue calls made during this delay only add to the cache and set the event again, so
            // their reports join this batch and the next GetBatch call may wake to an empty cache
            // and return an empty list.
            await _taskWrap.Delay(TimeSpan.FromSeconds(30), cancellationToken);

            await _accessLock.WaitAsync(cancellationToken);
            List<ExceptionReportWithOccurrences> toReturn;
            try
            {
                toReturn = new List<ExceptionReportWithOccurrences>();

                // The key list is copied with ToList before removing, so the cache is not changed
                // while its keys are being enumerated; the lock keeps Queue from adding during the
                // drain, and every held report leaves in this batch.
                foreach (var key in _reportCache.GetKeys().ToList())
                {
                    var report = _reportCache.Remove(key);
                    toReturn.Add(report);
                }
            }
            finally
            {
                _accessLock.Release();
            }

            return toReturn;
        }

        public async Task DisableQueuing(CancellationToken cancellationToken = default)
        {
            // The flag is set before taking the lock, so Queue calls that check it afterwards
            // return early, while one already past the check can still add a report after the
            // drop.
            _disabled = true;

            await _accessLock.WaitAsync(cancellationToken);
            try
            {
                var droppedCount = 0;
                foreach (var key in _reportCache.GetKeys().ToList())
                {
                    _reportCache.Remove(key);
                    droppedCount++;
                }
                Logger.Trace($"Error report collection was disabled, {droppedCount} reports were dropped.");
            }
            finally
            {
                _accessLock.Release();
            }
        }

        private CacheKey GenerateCacheKey(Exception exception)
        {
            return new(_hasher.Hash(exception.ToString()));
        }

        /// <summary>
        /// Key used in the Cache.
        /// </summary>
        private record CacheKey(string Hash);
    }
}
