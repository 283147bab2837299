using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Extensions;

namespace LanlaTra.Product.Observability.CloudMetadata
{
    /// <summary>
    /// Spaces calls at least one second apart by handing each caller a task to await; a request
    /// waits on that task before it is sent.
    /// </summary>
    public class AwsRequestRateLimiter : IAwsRequestRateLimiter
    {
        private static readonly TimeSpan DelayBetweenRequests = TimeSpan.FromSeconds(1);

        private readonly object _updateLock = new object();
        private DateTime? _mostRecentRequestTime;

        public Task PauseForRateLimiting(CancellationToken cancellationToken)
        {
            Task result;
            // Read once before the lock so every comparison and delay in this call uses the same
            // instant.
            var utcNow = DateTime.UtcNow;

            lock (_updateLock)
            {
                // If this is the first request, let it through and update the time to now.
                if (_mostRecentRequestTime == null)
                {
                    result = Task.CompletedTask;
                    _mostRecentRequestTime = utcNow;
                    return result;
                }

                var timeOfMostRecentRequest = _mostRecentRequestTime.Value;

                var enoughTimeHasPassed = timeOfMostRecentRequest.Add(DelayBetweenRequests) < utcNow;

                // If enough time has passed, let the request through and update the time to now.
                if (enoughTimeHasPassed)
                {
                    _mostRecentRequestTime = utcNow;
                    result = Task.CompletedTask;
                    return result;
                }

                // Otherwise, return a task that completes when this request should proceed.

                var timeWhenCallShouldBeProcessed = timeOfMostRecentRequest.Add(DelayBetweenRequests);
                // Reserves the next slot before releasing the lock, so a burst of callers is
                // queued at one-second steps: with the last slot at 10.0s and calls at 10.2s and
                // 10.3s, they get 11.0s and 12.0s.
                _mostRecentRequestTime = timeWhenCallShouldBeProcessed;

                // The delay is computed from the same utcNow used for the check, so it is always
                // positive here; cancelling the token cancels only this wait, and the reserved
                // slot stays taken.
                result = Task.Delay(
                    delay: timeWhenCallShouldBeProcessed - utcNow,
                    cancellationToken: cancellationToken);
            }

            return result;
        }
    }
}
