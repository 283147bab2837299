namespace DalteNo.Configurations.Util
{
    using System.Collections.Generic;

    /// <summary>
    /// The linear retry strategy.
    /// </summary>
    public class LinearRetryStrategy : IRetryStrategy
    {
        /// <summary>
        /// The number of attempted retries.
        /// </summary>
        private readonly int numAttempts;

        /// <summary>
        /// The retry interval in milliseconds.
        /// </summary>
        private readonly int retryIntervalMs;

        /// <summary>
        /// Initializes a new instance of the <see cref="LinearRetryStrategy"/> 
        /// class.
        /// </summary>
        /// <param name="numAttempts">
        /// The number of attempted retries.
        /// </param>
        /// <param name="retryIntervalMs">
        /// The retry interval in milliseconds.
        /// </param>
        public LinearRetryStrategy(int numAttempts, int retryIntervalMs)
        {
            this.numAttempts = numAttempts;
            this.retryIntervalMs = retryIntervalMs;
        }

        /// <summary>
        /// Gets the next retry.
        /// </summary>
        /// <returns>
        /// The return value represents the value of the next retry in milliseconds.
        /// </returns>
        public IEnumerable<int> NextRetry()
        {
            // Zero or negative numAttempts yields nothing, so RetryHelper never runs the action.
            for (var loop = 0; loop < this.numAttempts; loop++)
            {
                // Every delay is identical; there is no jitter or growth.
                yield return this.retryIntervalMs;
            }
        }
    }
}
