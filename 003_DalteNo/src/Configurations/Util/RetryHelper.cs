/*
 * Runs an action once for each delay yielded by the strategy's NextRetry. It returns at the first
 * success, and otherwise throws a RetryAggregateException holding every attempt's exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DalteNo.Configurations.Util
{
    public class RetryHelper
    {
        /// <summary>
        /// This method performs action with retry.
        /// </summary>
        public static void Do(Action action, IRetryStrategy strategy)
        {
            var exceptions = new List<Exception>();
            foreach (var timeOutInMilliseconds in strategy.NextRetry())
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                    // The sleep happens after every failure, including the last one, before the
                    // loop ends.
                    Thread.Sleep(timeOutInMilliseconds);
                }
            }

            // If NextRetry yields nothing, the action never runs and the method returns without
            // throwing.
            if (exceptions.Count > 0)
            {
                throw new RetryAggregateException(exceptions);
            }
        }
    }
}
