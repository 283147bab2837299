/*
 * Counts application requests; Interlocked makes concurrent increments from many threads each take
 * effect without a lock.
 */
using System.Threading;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Represents application activity statistics
    /// </summary>
    public class ApplicationActivityTotalStatistics
    {
        private int _requestCount;

        public int RequestCount => _requestCount;

        public void IncrementRequestCount()
        {
            Interlocked.Increment(ref _requestCount);
        }

    }
}
