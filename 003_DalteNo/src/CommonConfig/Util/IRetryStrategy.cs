/*
 * Contract for a sequence of retry delays in milliseconds, one per allowed attempt.
 */
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Util
{
	public interface IRetryStrategy
	{
		IEnumerable<int> NextRetry();
	}
}
