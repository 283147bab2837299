/*
 * Carries the exceptions from each failed attempt in RetryHelper.Do. The parameterless constructor
 * starts with an empty list; the other keeps the list passed in.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Configurations.Util
{
    public class RetryAggregateException : Exception
    {
        public List<Exception> TaskExceptions { private set; get; }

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
