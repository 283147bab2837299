/*
 * Exception that carries collected exceptions in TaskExceptions; the parameterless constructor
 * starts an empty list, the other stores the caller's list itself, null included.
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
            this.TaskExceptions = taskExceptions;
        }
    }
}
