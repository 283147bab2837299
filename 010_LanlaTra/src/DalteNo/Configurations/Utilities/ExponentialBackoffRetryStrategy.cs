using System;
using System.Collections.Generic;

namespace DalteNo.Configurations.Utilities
{
	/// <summary>
	/// A connection retry strategy that uses the exponential backoff pattern for calculating the delay between retries.
	/// Inspired by the Microsoft EntLib code.
	///
	/// The logic looks like the following for each iteration:
	/// delay = (2^currentAttempt) * Random(deltaBackoff * 0.8 to deltaBackoff * 1.2)
	/// retryInterval = min(consumerMinBackoff + delay, maxBackoff)
	/// Once the interval reaches maxBackoff, maxBackoff is returned for every remaining attempt.
	/// </summary>
	public class ExponentialBackoffRetryStrategy : IRetryStrategy
	{
		private readonly int _numAttempts;
		private readonly int _deltaBackoff;
		private readonly int _minBackoff;
		private readonly int _maxBackoff;

		// Intervals in Milliseconds
		public ExponentialBackoffRetryStrategy(int numAttempts, int deltaBackoff, int minBackoff, int maxBackoff)
		{
			_numAttempts = numAttempts;
			_deltaBackoff = deltaBackoff;
			_minBackoff = minBackoff;
			_maxBackoff = maxBackoff;
		}

		public IEnumerable<int> NextRetry()
		{
			Random random = new Random();
			bool first = false;
			int delta = 0;

			for (int i = 0; i < _numAttempts; i++)
			{
				// Once any interval has hit the cap, later attempts return maxBackoff without
				// drawing more random values.
				if (first)
				{
					yield return _maxBackoff;
				}
				else
				{
					// Next excludes its upper bound: with deltaBackoff 1000 the factor is
					// 800..1199, so attempt 2 (2^2) gives a delta of 3200..4796.
					delta = (int)(Math.Pow(2.0, i) * random.Next((int)(_deltaBackoff * 0.8), (int)(_deltaBackoff * 1.2)));
					// checked makes an int overflow of minBackoff + delta throw OverflowException
					// instead of wrapping to a negative delay.
					int retryInterval = Math.Min(checked(_minBackoff + delta), _maxBackoff);

					if (retryInterval >= _maxBackoff)
					{
						first = true;
					}

					yield return retryInterval;
				}
			}
		}
	}
}
