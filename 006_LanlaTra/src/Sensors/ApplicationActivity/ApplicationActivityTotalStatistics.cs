using System.Threading;

namespace LanlaTra.Sensors.ApplicationActivity
{
    /// <summary>
    /// Shared between the Inventory and Protect ActivityTracker classes.
    /// Maintains this data that is used by javascript at the components/requests page
    /// </summary>
    public class ApplicationActivityTotalStatistics
    {
        private int _requestCount;
        /// <summary>
        /// Running total; unlike the tracker's own count it is never reset by period reset.
        /// </summary>
        public int RequestCount
        {
            get
            {
                return _requestCount;
            }
        }
        public void IncrementRequestCount()
        {
            // Atomic, since requests on many threads increment it at once.
            Interlocked.Increment(ref _requestCount);
        }
    }
}
