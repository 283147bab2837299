/*
 * Yields a sequence of integers for successive retries, via NextRetry.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Utilities
{
    public interface IRetryStrategy
    {
        IEnumerable<int> NextRetry();
    }
}
