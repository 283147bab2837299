/*
 * Counts requests with an atomic increment so concurrent callers never lose updates, and
 * RequestCount reads the total.
 */
namespace LanlaTra.Sensors.ApplicationActivity
{
    using System.Threading;


    public class ApplicationActivityTotalStatistics
    {
        private int requestCount;
        public int RequestCount => requestCount;

        public void IncrementRequestCount()
        {
            Interlocked.Increment(ref this.requestCount);
        }

    }
}
