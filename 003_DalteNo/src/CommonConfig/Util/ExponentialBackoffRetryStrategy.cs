/*
 * Yields numAttempts retry delays that grow about twofold per attempt, with random jitter, and are
 * capped at maxBackoff.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Util
{
	public class ExponentialBackoffRetryStrategy : IRetryStrategy
	{
		private readonly int counts;
		private readonly int deltaBackoff;
		private readonly int minBackoff;
		private readonly int maxBackoff;

		public ExponentialBackoffRetryStrategy(int numAttempts, int deltaBackoff, int minBackoff, int maxBackoff)
		{
			counts = numAttempts;
			this.deltaBackoff = deltaBackoff;
			this.minBackoff = minBackoff;
			this.maxBackoff = maxBackoff;
		}

		public IEnumerable<int> NextRetry()
		{
			Random random = new Random();
			bool maxedOut = false;
			for (int i = 0; i < counts; i++)
			{
				if (maxedOut)
				{
					yield return maxBackoff;
				}
				else
				{
					// Jitter is drawn from [0.8, 1.2) times deltaBackoff. With deltaBackoff 1000
					// and minBackoff 500, attempt i=2 gives 500 + 4 * (800..1199), which is
					// 3700..5296.
					int exponentialInterval = (int)(Math.Pow(2, i) * random.Next((int)(deltaBackoff * 0.8), (int)(deltaBackoff * 1.2)));
					// The checked addition throws OverflowException rather than wrapping. Once the
					// cap is reached, later attempts return maxBackoff without a random draw.
					int retryInterval = Math.Min(checked(minBackoff + exponentialInterval), maxBackoff);
					if (retryInterval >= maxBackoff)
					{
						maxedOut = true;
					}

					yield return retryInterval;
				}
			}
		}
	}
}
