using System.Collections.Generic;

namespace DalteNo.Configurations.Utilities
{
    /// <summary>
    /// A retry strategy may yield zero attempts; callers must treat that as a valid result.
    /// </summary>
    public interface IRetryStrategy
    {
        /// <summary>
        /// Retrieve the next number of attempts.
        /// 
        /// Providing zero attempts is allowed. This is generally used to retry, if there are more iterations.
        /// </summary>
        /// <returns>Waits to perform the next retries.</returns>
        IEnumerable<int> NextRetry();
    }
}
