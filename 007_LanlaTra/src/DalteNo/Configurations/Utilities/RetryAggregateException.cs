/*
 * An exception holding a list of per-task exceptions: the parameterless constructor starts with an
 * empty list, the other keeps the given list reference, null included.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Configurations.Utilities
{
    public class RetryAggregateException : Exception
    {
        public List<Exception> TaskExceptions { get; private set; }

        public RetryAggregateException()
        {
            TaskExceptions = new List<Exception>();
        }

        public RetryAggregateException(List<Exception> taskExceptions)
        {
            TaskExceptions = taskExceptions;
        }
    }
}
