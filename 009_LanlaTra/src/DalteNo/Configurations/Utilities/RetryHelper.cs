/*
 * Runs an action until it succeeds, making one attempt per delay the strategy yields and keeping
 * each failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DalteNo.Configurations.Utilities
{
    public class RetryHelper
    {
        public static void Do(Action action, IRetryStrategy strategy)
        {
            var exceptions = new List<Exception>();

            using (var enumerator = strategy.NextRetry().GetEnumerator())
            {
                // If the strategy yields nothing, the action never runs and the method returns
                // without throwing.
                while (enumerator.MoveNext())
                    try
                    {
                        action();
                        return;
                    }
                    catch (Exception e)
                    {
                        exceptions.Add(e);
                        // Sleeps even after the final failure, before the aggregate exception is
                        // thrown.
                        Thread.Sleep(enumerator.Current);
                    }
            }

            if (exceptions.Count > 0)
                throw new RetryAggregateException(exceptions);
        }
    }
}
