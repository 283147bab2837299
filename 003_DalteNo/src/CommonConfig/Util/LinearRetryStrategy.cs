/*
 * Retry strategy that yields the same delay numAttempts times. A zero or negative numAttempts
 * yields nothing, so RetryHelper never runs the action.
 */
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Util
{
	public class LinearRetryStrategy: IRetryStrategy
	{
		private readonly int counts;
		private readonly int retryIntervalMs;

		public LinearRetryStrategy(int numAttempts, int retryIntervalMs)
		{
			counts = numAttempts;
			this.retryIntervalMs = retryIntervalMs;
		}

		public IEnumerable<int> NextRetry()
		{
			for (int i = 0; i < counts; i++)
			{
				yield return retryIntervalMs;
			}
		}
	}
}
