namespace DalteNo.Configurations.Util
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// The retry helper.
    /// </summary>
    public class RetryHelper
    {
        /// <summary>
        /// Retry an action with the given retry strategy.
        /// </summary>
        /// <param name="action">
        /// The retry action.
        /// </param>
        /// <param name="strategy">
        /// The retry strategy.
        /// </param>
        /// <exception cref="RetryAggregateException">
        /// An aggregate exception with exceptions from retried actions.
        /// </exception>
        public static void Do(Action action, IRetryStrategy strategy)
        {
            var exceptions = new List<Exception>();
            // Each yielded delay grants one attempt, so the strategy's count is the total number
            // of tries, not retries after the first.
            using (IEnumerator<int> en = strategy.NextRetry().GetEnumerator())
            {
                while (en.MoveNext())
                {
                    int sleepMs = en.Current;
                    try
                    {
                        action();
                        return;
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);

                        // The delay is slept even after the final failure before the aggregate is
                        // thrown.
                        Thread.Sleep(sleepMs);
                    }
                }
            }

            // An empty strategy runs nothing and returns without throwing, so silence does not
            // prove the action ran.
            if (exceptions.Count > 0)
            {
                throw new RetryAggregateException(exceptions);
            }
        }
    }
}
