using System.Threading;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Request count that is never reset, unlike the per-period count in
    /// ApplicationActivityTracker.
    /// </summary>
    public class ApplicationActivityTotalStatistics
    {
        // Don't reset this value.  It needs to be used for statistics
        // being sent to the remote server to help it know when a reset happened
        private int _requestCount;
        /// <summary>
        /// Int counter; after int.MaxValue increments Interlocked.Increment wraps to a negative
        /// value.
        /// </summary>
        public int RequestCount => _requestCount;

        public void IncrementRequestCount()
        {
            Interlocked.Increment(ref _requestCount);
        }
    }
}
