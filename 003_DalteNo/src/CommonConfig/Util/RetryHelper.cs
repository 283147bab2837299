/*
 * Runs an action until it succeeds. It draws one delay from the strategy per attempt and sleeps
 * that long after each failure, including the last one.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DalteNo.CommonConfig.Util
{
	public class RetryHelper
	{
		public static void Do(Action action, IRetryStrategy strategy)
		{
			var exceptions = new List<Exception>();
			var enumerator = strategy.NextRetry().GetEnumerator();
			while (enumerator.MoveNext())
			{
				try
				{
					action();

					return;
				}
				catch (Exception ex)
				{
					exceptions.Add(ex);
					Thread.Sleep(enumerator.Current);
				}
			}

			// An empty strategy sequence means no attempt is made and no exception is thrown.
			if (exceptions.Count > 0)
			{
				throw new RetryAggregateException(exceptions);
			}
		}

	}
}
