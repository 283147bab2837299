/*
 * Yields one fixed retry delay per attempt, restarting on each enumeration of NextRetry.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Utilities
{
	public class LinearRetryStrategy : IRetryStrategy
	{
		private readonly int _numAttempts;
		private readonly int _retryIntervalMs;

		public LinearRetryStrategy(int numAttempts, int retryIntervalMs)
		{
			_numAttempts = numAttempts;
			_retryIntervalMs = retryIntervalMs;
		}

		public IEnumerable<int> NextRetry()
		{
			// A zero or negative attempt count yields nothing.
			for (int i = 0; i < _numAttempts; i++)
			{
				yield return _retryIntervalMs;
			}
		}
	}
}
