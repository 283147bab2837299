namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Totals the application activity for the lifetime of the agent.
    /// This is a singleton.
    /// </summary>
    public class ApplicationActivityTotalStatistics
    {
        private int requestCount;

        /// <summary>
        /// Gets the recorded requests.
        /// </summary>
        public int RequestCount => this.requestCount;

        /// <summary>
        /// Increments the request count in a thread-safe way.
        /// </summary>
        public void IncrementRequestCount() => System.Threading.Interlocked.Increment(ref requestCount);
    }
}
