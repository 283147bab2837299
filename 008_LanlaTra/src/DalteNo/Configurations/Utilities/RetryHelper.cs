/*
 * Runs an action until it succeeds, sleeping for each delay an IRetryStrategy yields after a
 * failure, then throws every collected exception once the delays run out.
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
			foreach (var timeout in strategy.NextRetry())
			{
				try
				{
					action();
					return;
				}
				catch (Exception ex)
				{
					exceptions.Add(ex);
					// Sleeps even after the final failed attempt, before the aggregate is thrown.
					Thread.Sleep(timeout);
				}
			}
			// If the strategy yields no delays, the action never runs and nothing is thrown.
			if (exceptions.Count > 0)
				throw new RetryAggregateException(exceptions);
		}
	}
}
