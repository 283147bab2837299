using System;
using System.Collections.Generic;

namespace DalteNo.Configurations.Utilities
{
    /// <summary>
    /// Exception to hold multiple exceptions during startup configuration
    /// </summary>
    public class RetryAggregateException : Exception
    {
        /// <summary>
        /// List of exceptions that occurred when attempting to get a provider value
        /// </summary>
        public List<Exception> TaskExceptions { get; private set; }

        /// <summary>
        /// Empty Contructor
        /// </summary>
        public RetryAggregateException()
        {
            // Starts with an empty list so callers can add to TaskExceptions without a null check.
            TaskExceptions = new List<Exception>();
        }

        /// <summary>
        /// Keeps the caller's list reference as given; a null argument leaves TaskExceptions null.
        /// </summary>
        public RetryAggregateException(List<Exception> taskExceptions)
        {
            TaskExceptions = taskExceptions;
        }
    }
}
