namespace DalteNo.Configurations.Util
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The Exponentical Backoff Retry Strategy.
    /// </summary>
    public class ExponentialBackoffRetryStrategy : IRetryStrategy
    {
        /// <summary>
        /// The number of attempted retries.
        /// </summary>
        private readonly int numAttempts;

        /// <summary>
        /// The delta backoff.
        /// </summary>
        private readonly int deltaBackoff;

        /// <summary>
        /// The minimum backoff.
        /// </summary>
        private readonly int minBackoff;

        /// <summary>
        /// The maximum backoff.
        /// </summary>
        private readonly int maxBackoff;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExponentialBackoffRetryStrategy"/> 
        /// class.
        /// </summary>
        /// <param name="numAttempts">
        /// The number of attempted retries.
        /// </param>
        /// <param name="deltaBackoff">
        /// The delta backoff.
        /// </param>
        /// <param name="minBackoff">
        /// The minimum backoff.
        /// </param>
        /// <param name="maxBackoff">
        /// The maximum backoff.
        /// </param>
        public ExponentialBackoffRetryStrategy(
            int numAttempts,
            int deltaBackoff,
            int minBackoff,
            int maxBackoff)
        {
            this.numAttempts = numAttempts;
            this.deltaBackoff = deltaBackoff;
            this.minBackoff = minBackoff;
            this.maxBackoff = maxBackoff;
        }

        /// <summary>
        /// Gets the next retry.
        /// </summary>
        /// <returns>
        /// The return value represents the value of the next retry in milliseconds.
        /// </returns>
        public IEnumerable<int> NextRetry()
        {
            // A new Random is seeded from the clock on each enumeration, so enumerations started
            // close together may produce identical jitter.
            var rand = new Random();
            var hitMax = false;
            // Yields exactly numAttempts values; zero or negative yields none.
            for (var count = 0; count < this.numAttempts; count++)
            {
                if (hitMax)
                {
                    yield return this.maxBackoff;
                }
                else
                {
                    // The jitter is drawn from about 80%–120% of deltaBackoff and doubled each
                    // attempt; for delta 1000 at count 2 that is 4 × 800..1199, or 3200–4796.
                    // Random.Next throws if the upper bound is below the lower, as with a negative
                    // delta.
                    int nextRetry = (int)(Math.Pow(2, count) * rand.Next((int)(this.deltaBackoff * 0.8), (int)(this.deltaBackoff * 1.2)));
                    // The checked addition throws OverflowException instead of wrapping when
                    // minBackoff plus the jitter exceeds Int32.MaxValue.
                    int next = Math.Min(checked(this.minBackoff + nextRetry), this.maxBackoff);
                    // Once the cap is reached, later attempts skip the random calculation and
                    // return maxBackoff directly, which also keeps Math.Pow from growing further.
                    if (next >= this.maxBackoff)
                    {
                        hitMax = true;
                    }

                    yield return next;
                }
            }
        }
    }
}
